// Stand-in for the game's ContentItemRewardUI (only what the mods use).
using UnityEngine;
using TMPro;
public class ContentItemRewardUI : MonoBehaviour
{
    private TMP_Text titleTxt;
    private TMP_Text footerTxt;
}
