// Stand-in for the game's FTUEWaitForGameOver (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEWaitForGameOver
    {
    }
}
