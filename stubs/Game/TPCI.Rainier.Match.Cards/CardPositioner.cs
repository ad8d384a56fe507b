// Stand-in for the game's CardPositioner (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public class CardPositioner
    {
        public bool isAnimating;
    }
}
