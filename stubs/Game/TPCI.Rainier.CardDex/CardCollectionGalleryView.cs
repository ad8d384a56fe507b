// Stand-in for the game's CardCollectionGalleryView (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CardCollectionGalleryView : MonoBehaviour
    {
        public GameObject SortingOverlay;
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseSortingOverlay() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleLandscapeSortingOverlay() { }
    }
}
