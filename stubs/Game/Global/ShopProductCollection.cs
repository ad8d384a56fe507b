// Stand-in for the game's ShopProductCollection (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class ShopProductCollection : MonoBehaviour
{
    private LocText titleText;
}
