// Stand-in for the game's AddCardOverlayManager (only what the mods use).
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
using MatchLogic;
using TPCI.Localization;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class AddCardOverlayManager : BigCardOverlayController
    {
        public delegate void ArchetypeChangedDelegate(ArchetypeDBCards archetype);
        public enum CardLocation { Collection, Deck }
        private RarityDrawerParts rarityDrawerParts;
        private AddCardPurchaseParts addCardPurchaseParts;
        private LocText rarityCountText;
        private LocText rarityCountLabel;
        private AnimatedSetActive uncraftableIndicator;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(ArchetypeDBCards archetype, ICardDataRow card, CardLocation location, GameMode mode, ArchetypeChangedDelegate onArchetypeChanged)
        {
            if (!stacks.Contains(archetype)) stacks.Add(archetype);
            index = stacks.IndexOf(archetype);
            SelectedStack = archetype;
            SelectedCard = card;
            gameObject.SetActive(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddClicked() { SelectedStack.deckQuantities[SelectedCard.CardID] = SelectedStack.TotalDeckQuantityForSpecificCard(SelectedCard.CardID) + 1; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveClicked() { if (SelectedStack.TotalDeckQuantityForSpecificCard(SelectedCard.CardID) > 0) SelectedStack.deckQuantities[SelectedCard.CardID]--; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PurchaseCardButtonActions() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseAddCardOverlay() { OnDeActivate(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
    }
}
