// Stand-in for the game's AttachedCardSelectionMenu (only what the mods use).
namespace TPCI.Rainier.Match.Cards
{
    public class AttachedCardSelectionMenu : EntitySelectionOverlay
    {
    }
}
