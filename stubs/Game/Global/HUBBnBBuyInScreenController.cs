// Stand-in for the game's HUBBnBBuyInScreenController (only what the mods use).
using UnityEngine;
public class HUBBnBBuyInScreenController : MonoBehaviour
{
    private BnbBuyInScreen buyInScreen;
    private BnbTimerDisplay timerDisplay;
}
