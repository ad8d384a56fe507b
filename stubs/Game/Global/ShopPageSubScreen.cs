// Stand-in for the game's ShopPageSubScreen (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class ShopPageSubScreen : MonoBehaviour
{
    private LocText _codeStatusMessage;
}
