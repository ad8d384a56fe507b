// Stand-in for the game's HUBCollectionsScreenController (only what the mods use).
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.CardDex;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class HUBCollectionsScreenController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public CardDexClassification GetCardDexClassification() => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ToggleClassificationAndRefreshDisplay() { }
    }
}
