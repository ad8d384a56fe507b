// Stand-in for the game's ActionOption (only what the mods use).
namespace MatchLogic
{
    public class ActionOption
    {
        public string actionGUID;
        public string actionSourceID;
        public bool isSelectable;
        public string parentEntityID;
    }
}
