// Stand-in for the game's HUBLeagueTowerController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class HUBLeagueTowerController : MonoBehaviour
{
    public static SeasonConfigContent seasonConfigContent;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenLeagueRewardOverlay(int leagueIndex) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate(HUBGroupController previous) { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate(HUBGroupController next) { gameObject.SetActive(false); }
    private LocText seasonTitleText;
    private TimeLeftDisplay seasonTimer;
}
