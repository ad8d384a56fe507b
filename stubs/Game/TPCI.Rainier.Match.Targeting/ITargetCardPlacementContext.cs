// Stand-in for the game's ITargetCardPlacementContext (only what the mods use).

namespace TPCI.Rainier.Match.Targeting
{
    public interface ITargetCardPlacementContext
    {
    }
}
