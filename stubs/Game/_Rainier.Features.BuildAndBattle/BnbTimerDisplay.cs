// Stand-in for the game's BnbTimerDisplay (only what the mods use).
using TMPro;
using UnityEngine;

namespace _Rainier.Features.BuildAndBattle
{
    public class BnbTimerDisplay : MonoBehaviour
    {
        private TMP_Text titleText;
        private TMP_Text timeLeftText;
    }
}
