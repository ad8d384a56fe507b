// Stand-in for the game's FTUEManager (only what the mods use).
using TPCI.Shared.Singletons;

namespace TPCI.Rainier.FTUE
{
    public class FTUEManager : ManagerSingleton<TPCI.Rainier.FTUE.FTUEManager>
    {
        public GuidedBehaviorSet GuidedBehaviorSet { get; set; }
    }
}
