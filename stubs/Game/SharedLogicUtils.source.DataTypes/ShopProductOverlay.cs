// Stand-in for the game's ShopProductOverlay (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
namespace SharedLogicUtils.source.DataTypes
{
    public class ShopProductOverlay : HUBGroupController
    {
        public GameObject boosterButton;
        public ShopProductController productHeader;
        public Transform productItemHolder;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    }
}
