// Stand-in for the game's CardCollectionGalleryView (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CardCollectionGalleryView : MonoBehaviour
    {
        public GameObject SortingOverlay;
        private List<ArchetypeDBCards> curCollection = new List<ArchetypeDBCards>();
        private CardDexScrollerController contentWindow;
        private GameObject sortUIBlocker;
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseSortingOverlay() { SetSortingOpen(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleLandscapeSortingOverlay() { SetSortingOpen(sortUIBlocker == null || !sortUIBlocker.activeSelf); }
        private void SetSortingOpen(bool open)
        {
            if (sortUIBlocker != null) sortUIBlocker.SetActive(open);
            if (SortingOverlay != null) SortingOverlay.SetActive(open);
        }
    }
}
