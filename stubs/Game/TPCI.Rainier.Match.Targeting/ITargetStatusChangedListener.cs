// Stand-in for the game's ITargetStatusChangedListener (only what the mods use).

namespace TPCI.Rainier.Match.Targeting
{
    public interface ITargetStatusChangedListener
    {
    }
}
