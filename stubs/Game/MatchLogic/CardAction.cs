// Stand-in for the game's CardAction (only what the mods use).
namespace MatchLogic
{
    public class CardAction : MatchLogic.MatchAction
    {
        public string overrideBodyLocID;
        public string overrideNameLocID;
        public string actionName;
    }
}
