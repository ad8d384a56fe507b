// Stand-in for the game's CardSource (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public class CardSource
    {
        public int prizeValue;
    }
}
