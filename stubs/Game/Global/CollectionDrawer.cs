// Stand-in for the game's CollectionDrawer (only what the mods use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
public class CollectionDrawer
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddCollectionChangedCallback(Action<int> callback) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCardIndex(int archetypeId) { return cards.FindIndex(s => s.Cards.Exists(c => c.ArchetypeID == archetypeId)); }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCurrentCollectionAmount() { return cards.Count; }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetNextCard(ArchetypeDBCards current, int index) { int i = index + 1; return i >= 0 && i < cards.Count ? new KeyValuePair<ArchetypeDBCards, int>(cards[i], i) : new KeyValuePair<ArchetypeDBCards, int>(current, index); }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetPreviousCard(ArchetypeDBCards current, int index) { int i = index - 1; return i >= 0 && i < cards.Count ? new KeyValuePair<ArchetypeDBCards, int>(cards[i], i) : new KeyValuePair<ArchetypeDBCards, int>(current, index); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollToCard(string cardId, Action<CardStubParts> onDone) { }
    public List<ArchetypeDBCards> cards = new List<ArchetypeDBCards>();
}
