// Stand-in for the game's DeckPanel (only what the mods use).
using System.Runtime.CompilerServices;
public class DeckPanel
{
    [MethodImpl(MethodImplOptions.NoInlining)] public CardStubParts GetCardButton(string cardId) { return default; }
}
