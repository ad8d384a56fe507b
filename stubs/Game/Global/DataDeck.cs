// Stand-in for the game's DataDeck (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using SharedSDKUtils;
public class DataDeck
{
    public DeckInfo WorkingDeck;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsValidQuick(GameMode mode) { return WorkingDeck != null && WorkingDeck.IsValid(mode, null); }
}
