// Stand-in for the game's FTUECheckpoint (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class FTUECheckpoint
    {
    }
}
