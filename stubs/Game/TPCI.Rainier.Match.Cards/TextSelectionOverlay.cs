// Stand-in for the game's TextSelectionOverlay (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class TextSelectionOverlay : MonoBehaviour, ISelectionRequestHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetOptions() => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectOption(int index) { }
    }
}
