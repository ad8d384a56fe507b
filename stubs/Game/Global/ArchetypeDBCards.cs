// Stand-in for the game's ArchetypeDBCards (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
public class ArchetypeDBCards
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HasCard(ICardDataRow card) { return card != null && Cards.Exists(c => c.CardID == card.CardID); }
    [MethodImpl(MethodImplOptions.NoInlining)] public string LocalizedCardName() { return Cards.Count > 0 ? Cards[0].LocalizedCardName : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool NewFlagStatus() { return isNew; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalDeckQuantity() { int n = 0; foreach (var v in deckQuantities.Values) n += v; return n; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalDeckQuantityForSpecificCard(string cardId) { return deckQuantities.TryGetValue(cardId, out var n) ? n : 0; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalOwnedQuantity() { int n = 0; foreach (var v in ownedQuantities.Values) n += v; return n; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalOwnedQuantityForSpecificCard(string cardId) { return ownedQuantities.TryGetValue(cardId, out var n) ? n : 0; }
    public List<CardDataRow> Cards { get; set; } = new List<CardDataRow>();
    [MethodImpl(MethodImplOptions.NoInlining)] public ICardDataRow GetPreferredDisplayCard() { return Cards.Count > 0 ? Cards[0] : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public ICardDataRow GetPreferredDisplayCardForDeck() { return GetPreferredDisplayCard(); }
    public bool isNew;
    public Dictionary<string, int> ownedQuantities = new Dictionary<string, int>();
    public Dictionary<string, int> deckQuantities = new Dictionary<string, int>();
}
