// Stand-in for the game's FTUEManager (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Shared.Singletons;

namespace TPCI.Rainier.FTUE
{
    public class FTUEManager : ManagerSingleton<FTUEManager>
    {
        private readonly List<object> currentRunningStates = new List<object>();
        public GuidedBehaviorSet GuidedBehaviorSet { get; set; }
        public FTUEManagerParts CurrentParts { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddToCurrentRunningStates(object state) { currentRunningStates.Add(state); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveFromCurrentRunningStates(object state) { currentRunningStates.Remove(state); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ForceRestartFTUEFromStart() { currentRunningStates.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeBattleText() { SetBattleCanvas(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseBattleCanvas() { SetBattleCanvas(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PlayBattle() { SetBattleCanvas(false); }
        private void SetBattleCanvas(bool show)
        {
            if (CurrentParts != null && CurrentParts.battleCanvas != null) CurrentParts.battleCanvas.SetActive(show);
        }
    }
}
