// Stand-in for the game's ExpansionChallengeTierView (only what the mods use).
using EnhancedUI.EnhancedScroller;
using TPCI.Localization;
public class ExpansionChallengeTierView : EnhancedUI.EnhancedScroller.EnhancedScrollerCellView
{
    public LocText indexTxt_Locked;
    public LocText indexTxt_Unlocked;
    public int rank;
    public TierRewardController tierRewardController;
}
