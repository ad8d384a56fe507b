// Stand-in for the game's GuidedBehaviorSet (only what the mods use).

namespace TPCI.Rainier.FTUE
{
    public class GuidedBehaviorSet
    {
        public GuidedBehaviorRunningStrategy RunningStrategy { get; set; }
    }
}
