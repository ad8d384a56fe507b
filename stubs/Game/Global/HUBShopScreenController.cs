// Stand-in for the game's HUBShopScreenController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBShopScreenController : MonoBehaviour
{
    public ShopBuilder builder;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
}
