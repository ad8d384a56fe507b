// Stand-in for the game's BnbEventBuyInButton (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
public class BnbEventBuyInButton : MonoBehaviour
{
    private Button button;
}
