// Stand-in for the game's MatchResultsStatsPage (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class MatchResultsStatsPage : MonoBehaviour
{
    private LocText playerNameDisplay;
    private MatchResultsStatEntry totalDamageStat;
    private MatchResultsStatEntry coinFlipStat;
}
