// Stand-in for the game's HUBCollectionsScreenController (only what the mods use).
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.CardDex;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class HUBCollectionsScreenController : MonoBehaviour
    {
        private CardCollectionGalleryView _cardCollectionGalleryView;
        private Component classificationToggle;
        private CardDexClassification classification;
        [MethodImpl(MethodImplOptions.NoInlining)] public CardDexClassification GetCardDexClassification() => classification;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleClassificationAndRefreshDisplay() { classification = classification == CardDexClassification.REGULAR ? (CardDexClassification)1 : CardDexClassification.REGULAR; }
    }
}
