// Stand-in for the game's CardDexPurchaseCardOverlayManager (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Localization;
using TPCI.Rainier.CardDex;
using TPCI.Rainier.Features.DeckEditor;
public class CardDexPurchaseCardOverlayManager : BigCardOverlayController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void ClosePurchaseCardOverlay() { OnDeActivate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PurchaseCardButtonActions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAdjacentProvider(CardCollectionGalleryView provider) { adjacentProvider = provider; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(ArchetypeDBCards stack) { stacks = new List<ArchetypeDBCards> { stack }; index = 0; SelectedStack = stack; SelectedCard = stack?.GetPreferredDisplayCard(); gameObject.SetActive(true); }
    private AddCardPurchaseParts addCardPurchaseParts;
    private LocText countText;
    private CardCollectionGalleryView adjacentProvider;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
}
