// Stand-in for the game's BnbTimerDisplay (only what the mods use).
using UnityEngine;
using TMPro;
public class BnbTimerDisplay : MonoBehaviour
{
    private TMP_Text titleText;
    private TMP_Text timeLeftText;
}
