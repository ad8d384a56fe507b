// Stand-in for the game's GuidedBehaviorRunningStrategy (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class GuidedBehaviorRunningStrategy
    {
        public bool IsRunning { get; set; }
    }
}
