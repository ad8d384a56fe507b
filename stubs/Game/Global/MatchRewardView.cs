// Stand-in for the game's MatchRewardView (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class MatchRewardView : MonoBehaviour
{
    private Transform buildAndBattleRewardsHolder;
    private LocText playerXPCount;
    private LocText challengeXPCount;
    private LocText rankXPCount;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupAndShow() { gameObject.SetActive(true); }
}
