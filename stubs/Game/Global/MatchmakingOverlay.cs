// Stand-in for the game's MatchmakingOverlay (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class MatchmakingOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void CancelMatchmaking() { gameObject.SetActive(false); }
    private LocText gameplayTypeHeader;
    private LocText searchingText;
    private GameObject cancelButton;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate(OverlayManager overlayManager) { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void MatchCreated() { }
}
