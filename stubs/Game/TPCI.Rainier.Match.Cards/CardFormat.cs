// Stand-in for the game's CardFormat (only what the mods use).


namespace TPCI.Rainier.Match.Cards
{
    public enum CardFormat
    {
        Ace_Spec = 1,
        Item = 0,
        Pokemon_Tool = 4,
        Stadium = 3,
        Supporter = 2,
    }
}
