// Stand-in for the game's DataDeck (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MatchLogic;
using SharedSDKUtils;
public class DataDeck
{
    public DeckInfo WorkingDeck;
    public List<ArchetypeDBCards> cards = new List<ArchetypeDBCards>();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsValidQuick(GameMode mode) { return WorkingDeck != null && WorkingDeck.IsValid(mode, null); }
}
