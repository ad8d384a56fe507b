// Stand-in for the game's HUBLeagueTowerController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBLeagueTowerController : MonoBehaviour
{
    public static SeasonConfigContent seasonConfigContent;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenLeagueRewardOverlay(int leagueIndex) { }
}
