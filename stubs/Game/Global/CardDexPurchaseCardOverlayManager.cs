// Stand-in for the game's CardDexPurchaseCardOverlayManager (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier.CardDex;
public class CardDexPurchaseCardOverlayManager : BigCardOverlayController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void ClosePurchaseCardOverlay() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PurchaseCardButtonActions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAdjacentProvider(CardCollectionGalleryView provider) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(ArchetypeDBCards stack) { }
}
