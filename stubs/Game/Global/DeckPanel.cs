// Stand-in for the game's DeckPanel (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
public class DeckPanel
{
    [MethodImpl(MethodImplOptions.NoInlining)] public CardStubParts GetCardButton(string cardId) { return cardId != null && cardButtons.TryGetValue(cardId, out var b) ? b : null; }
    public Dictionary<string, CardStubParts> cardButtons = new Dictionary<string, CardStubParts>();
}
