// Stand-in for the game's ScannedCardListViewItem (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class ScannedCardListViewItem : MonoBehaviour
{
    private LocText _rewardHeaderTextView;
}
