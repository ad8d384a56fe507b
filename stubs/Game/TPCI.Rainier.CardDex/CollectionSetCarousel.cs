// Stand-in for the game's CollectionSetCarousel (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CollectionSetCarousel : MonoBehaviour
    {
        private List<CollectionCarouselObjectsData> _carouselObjectsData = new List<CollectionCarouselObjectsData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public void ArrowScroll(int direction)
        {
            int i = _carouselObjectsData.FindIndex(d => d.setId == HUBCardDexScreenController.LoadedSetId) + direction;
            if (i >= 0 && i < _carouselObjectsData.Count) HUBCardDexScreenController.LoadedSetId = _carouselObjectsData[i].setId;
        }
    }
}
