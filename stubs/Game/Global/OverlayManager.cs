// Stand-in for the game's OverlayManager (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Shared.Singletons;
public class OverlayManager : ManagerSingleton<OverlayManager>
{
    public CardDexPurchaseCardOverlayManager cardDexPurchaseCardOverlay;
    public OverlayScreenGroup currentOverlay;
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseOverlay(OverlayScreenGroup group) { if (group != null) { group.OnDeActivate(); if (currentOverlay == group) currentOverlay = null; } }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsOverlayOpen(OverlayScreenGroup group) { return group != null && group.gameObject.activeInHierarchy; }
}
