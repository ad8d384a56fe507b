// Stand-in for the game's CardAddress (only what the mods use).
namespace MatchLogic
{
    public class CardAddress
    {
        public string entityID;
        public int index;
        public BoardPos pos;
    }
}
