// Stand-in for the game's FTUEWaitForMenu (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUEWaitForMenu
    {
    }
}
