// Stand-in for the game's FTUEAnalytics (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEAnalytics
    {
    }
}
