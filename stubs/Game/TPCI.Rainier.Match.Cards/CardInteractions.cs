// Stand-in for the game's CardInteractions (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public class CardInteractions
    {
        public ICardClickListener CardClickListener { get; set; }
        public IOverrideCardClickListener OverrideClickListener { get; set; }
    }
}
