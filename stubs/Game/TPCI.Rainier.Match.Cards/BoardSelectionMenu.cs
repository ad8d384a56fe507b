// Stand-in for the game's BoardSelectionMenu (only what the mods use).


namespace TPCI.Rainier.Match.Cards
{
    public class BoardSelectionMenu
    {
    }
}
