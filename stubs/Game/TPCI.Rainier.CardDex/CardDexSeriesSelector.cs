// Stand-in for the game's CardDexSeriesSelector (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CardDexSeriesSelector : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseSeriesOverlay() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleSelectionMenu() { }
    }
}
