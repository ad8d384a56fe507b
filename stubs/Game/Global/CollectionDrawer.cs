// Stand-in for the game's CollectionDrawer (only what the mods use).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
public class CollectionDrawer
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddCollectionChangedCallback(Action<int> callback) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCardIndex(int archetypeId) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetCurrentCollectionAmount() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetNextCard(ArchetypeDBCards current, int index) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public KeyValuePair<ArchetypeDBCards, int> GetPreviousCard(ArchetypeDBCards current, int index) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ScrollToCard(string cardId, Action<CardStubParts> onDone) { }
}
