// Stand-in for the game's CardDexSeriesSelector (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CardDexSeriesSelector : MonoBehaviour
    {
        private bool isOpen;
        private Dictionary<string, CardDexSeriesObjectsData> _cardDexSeriesObjectsData = new Dictionary<string, CardDexSeriesObjectsData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseSeriesOverlay() { isOpen = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleSelectionMenu() { isOpen = !isOpen; }
    }
}
