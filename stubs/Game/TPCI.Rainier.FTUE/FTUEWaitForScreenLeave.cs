// Stand-in for the game's FTUEWaitForScreenLeave (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEWaitForScreenLeave
    {
    }
}
