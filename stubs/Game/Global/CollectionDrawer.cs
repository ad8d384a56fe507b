// Stand-in for the game's CollectionDrawer (only what the mods use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
public class CollectionDrawer
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddCollectionChangedCallback(Action<int> callback) { collectionChanged += callback; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCardIndex(int archetypeId) { return cards.FindIndex(s => s.Cards.Exists(c => c.ArchetypeID == archetypeId)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCurrentCollectionAmount() { return cards.Count; }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetNextCard(ArchetypeDBCards current, int index) { int i = index + 1; return i >= 0 && i < cards.Count ? new KeyValuePair<ArchetypeDBCards, int>(cards[i], i) : new KeyValuePair<ArchetypeDBCards, int>(current, index); }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetPreviousCard(ArchetypeDBCards current, int index) { int i = index - 1; return i >= 0 && i < cards.Count ? new KeyValuePair<ArchetypeDBCards, int>(cards[i], i) : new KeyValuePair<ArchetypeDBCards, int>(current, index); }
    // Scrolling is instant here: the card's button in the library (null when the library has none) is handed on at once.
    [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollToCard(string cardId, Action<CardStubParts> onDone) { onDone?.Invoke(cardId != null && cardButtons.TryGetValue(cardId, out var b) ? b : null); }
    // Replacing the cards (a category change, a first load) tells every registered callback the new count.
    public List<ArchetypeDBCards> cards { get => _cards; set { _cards = value; collectionChanged?.Invoke(value.Count); } }
    public Dictionary<string, CardStubParts> cardButtons = new Dictionary<string, CardStubParts>();
    private List<ArchetypeDBCards> _cards = new List<ArchetypeDBCards>();
    private Action<int> collectionChanged;
}
