// Stand-in for the game's CardEntity (only what the mods use).
namespace MatchLogic
{
    public class CardEntity
    {
        public string entityID;
    }
}
