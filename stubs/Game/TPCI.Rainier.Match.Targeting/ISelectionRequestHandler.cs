// Stand-in for the game's ISelectionRequestHandler (only what the mods use).

namespace TPCI.Rainier.Match.Targeting
{
    public interface ISelectionRequestHandler
    {
    }
}
