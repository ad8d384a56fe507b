// Stand-in for the game's HUBEditDeckController (only what the mods use).
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
using MatchLogic;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class HUBEditDeckController : HUBGroupController
    {
        private AnimatedSetActive landscapeSortingOverlay;
        private AnimatedSetActive landscapeFilterOverlay;
        public CollectionDrawer CollectionDrawer { get; set; }
        public DataDeck DataDeck { get; set; }
        public DeckPanel DeckPanel { get; set; }
        public static bool IsEditorDragging { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] private void HideScreen() { OnDeactivate(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddCard(ICardDataRow card, bool b) { if (DataDeck?.WorkingDeck == null) return; DataDeck.WorkingDeck.size++; var s = DataDeck.cards.Find(c => c.HasCard(card)) ?? CollectionDrawer?.cards.Find(c => c.HasCard(card)); if (s == null) return; if (!DataDeck.cards.Contains(s)) DataDeck.cards.Add(s); s.deckQuantities[card.CardID] = s.TotalDeckQuantityForSpecificCard(card.CardID) + 1; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool CanAddCard(ICardDataRow card, GameMode mode) => DataDeck?.WorkingDeck == null || DeckValidationManager.instance == null || DataDeck.WorkingDeck.size < DeckValidationManager.instance.GetDeckSizeForGameMode(mode);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveCard(ICardDataRow card) { var s = DataDeck?.cards.Find(c => c.HasCard(card)); if (s == null || s.TotalDeckQuantityForSpecificCard(card.CardID) == 0) return; DataDeck.WorkingDeck.size--; s.deckQuantities[card.CardID]--; }
    }
}
