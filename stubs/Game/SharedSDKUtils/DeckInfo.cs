// Stand-in for the game's DeckInfo (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using SharedLogicUtils.source.Logging;
namespace SharedSDKUtils
{
    public class DeckInfo
    {
        public string deckName;
        public int size;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsValid(GameMode mode, ILogger logger) { return isValid; }
        public bool isValid;
    }
}
