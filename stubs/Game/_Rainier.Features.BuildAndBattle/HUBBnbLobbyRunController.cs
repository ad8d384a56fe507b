// Stand-in for the game's HUBBnbLobbyRunController (only what the mods use).
using TMPro;
using UnityEngine;

namespace _Rainier.Features.BuildAndBattle
{
    public class HUBBnbLobbyRunController : MonoBehaviour
    {
        private TMP_Text lobbyHeaderText;
        private BnbTimerDisplay timerDisplay;
    }
}
