// Stand-in for the game's FTUEActionIndicator (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEActionIndicator
    {
    }
}
