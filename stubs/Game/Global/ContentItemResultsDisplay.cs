// Stand-in for the game's ContentItemResultsDisplay (only what the mods use).
using UnityEngine;
using TMPro;
public class ContentItemResultsDisplay : MonoBehaviour
{
    private GameObject cardsCollectedContainer;
    private TMP_Text cardCountTxt;
    private GameObject hardCollectedContainer;
    private TMP_Text hardCountTxt;
    private GameObject traderCollectedContainer;
    private TMP_Text traderCountTxt;
    private GameObject tokensCollectedContainer;
    private TMP_Text tokenCountTxt;
}
