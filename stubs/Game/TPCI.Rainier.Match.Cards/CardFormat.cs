// Stand-in for the game's CardFormat (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public enum CardFormat
    {
        Item = 0,
        Ace_Spec = 1,
        Supporter = 2,
        Stadium = 3,
        Pokemon_Tool = 4,
    }
}
