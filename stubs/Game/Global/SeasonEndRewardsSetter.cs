// Stand-in for the game's SeasonEndRewardsSetter (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class SeasonEndRewardsSetter : MonoBehaviour
{
    public ScreenOverlays screenOverlays;
    private Button continueButton;
    private LocText otherLoc;
    private LocText titleLoc;
    private LocText leagueNamePlate;
    private LocText seasonRankNewTrophyCount;
    private LocText ladderLoc;
    private Transform rewardHolder;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenSeasonResetOverlay() { screenOverlays?.seasonResetOverlay?.Activate(); }
}
