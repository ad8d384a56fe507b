// Stand-in for the game's ISupportsAutoPlacement (only what the mods use).

namespace TPCI.Rainier.Match.Targeting
{
    public interface ISupportsAutoPlacement
    {
        bool IsAutoPlacementSupported { get; }
    }
}
