// Stand-in for the game's MatchResultsScreenOverlay (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class MatchResultsScreenOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetButtonTappedFlag() { }
}
