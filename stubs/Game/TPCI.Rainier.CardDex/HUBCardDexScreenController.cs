// Stand-in for the game's HUBCardDexScreenController (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Rainier.CardDex
{
    public class HUBCardDexScreenController : MonoBehaviour
    {
        private CollectionSetCarousel _collectionSetCarousel;
        private CardDexSeriesSelector _cardDexSeriesSelector;
        private LocText _seriesTitle;
        private Button _dexSeriesSelectBtn;
        private Button _cardDexInfoBtn;
        private HUBCollectionsScreenController collectionsScreenController;
        public static string LoadedSeriesId { get; set; }
        public static string LoadedSetId { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
    }
}
