// Stand-in for the game's MatchResultsStats (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class MatchResultsStats : MonoBehaviour
{
    private LocText headerText;
    private LocText gameEndReasonText;
    private MatchResultsStatsPage playerStats;
    private MatchResultsStatsPage opponentStats;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShowStatsPage() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HideStatsPage() { gameObject.SetActive(false); }
}
