// Stand-in for the game's HUBShopScreenController (only what the mods use).
using UnityEngine;
public class HUBShopScreenController : MonoBehaviour
{
    public ShopBuilder builder;
}
