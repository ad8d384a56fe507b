// Stand-in for the game's ContentItemRewardOverlay (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class ContentItemRewardOverlay : OverlayScreenGroup
{
    public LocText contentCountTxt;
    public Transform rewardHolder;
    public LocText titleTxt;
}
