// Stand-in for the game's ReparentOption (only what the mods use).
namespace MatchLogic
{
    public class ReparentOption
    {
        public string entityID;
        public string newParentEntityID;
    }
}
