// Stand-in for the game's ArchetypeDBCards (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
public class ArchetypeDBCards
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HasCard(ICardDataRow card) { return card != null && Cards.Exists(c => c.CardID == card.CardID); }
    [MethodImpl(MethodImplOptions.NoInlining)] public string LocalizedCardName() { return Cards.Count > 0 ? Cards[0].LocalizedCardName : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool NewFlagStatus() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalDeckQuantity() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalDeckQuantityForSpecificCard(string cardId) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalOwnedQuantity() { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public int TotalOwnedQuantityForSpecificCard(string cardId) { return default; }
    public List<CardDataRow> Cards { get; set; } = new List<CardDataRow>();
    [MethodImpl(MethodImplOptions.NoInlining)] public ICardDataRow GetPreferredDisplayCard() { return Cards.Count > 0 ? Cards[0] : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public ICardDataRow GetPreferredDisplayCardForDeck() { return GetPreferredDisplayCard(); }
}
