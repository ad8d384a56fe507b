// Stand-in for the game's DailyQuestPanelParts (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using TPCI.Localization;
public class DailyQuestPanelParts : MonoBehaviour
{
    private GameObject readyToCollectHolder;
    private GameObject comeBackLaterHolder;
    private GameObject canRerollIndicator;
    private Button _fullPanelButton;
    private LocText questDescriptionText;
    private LocText questProgressText;
    private LocText xpRewardAmountText;
    private ProductItemSummarySlot itemSetSummarySlot;
    private LocText comeBackLaterTimerLocText;
}
