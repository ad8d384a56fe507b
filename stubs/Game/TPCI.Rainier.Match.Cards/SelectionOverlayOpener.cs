// Stand-in for the game's SelectionOverlayOpener (only what the mods use).


namespace TPCI.Rainier.Match.Cards
{
    public class SelectionOverlayOpener
    {
    }
}
