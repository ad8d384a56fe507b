// Stand-in for the game's EntityOption (only what the mods use).
namespace MatchLogic
{
    public class EntityOption
    {
        public CardAddress cardAddress;
        public string entityID;
        public string parentEntityID;
    }
}
