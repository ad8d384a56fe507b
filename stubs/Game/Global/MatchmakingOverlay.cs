// Stand-in for the game's MatchmakingOverlay (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class MatchmakingOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void CancelMatchmaking() { }
}
