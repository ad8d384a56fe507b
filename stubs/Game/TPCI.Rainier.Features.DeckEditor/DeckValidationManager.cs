// Stand-in for the game's DeckValidationManager (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Shared.Singletons;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class DeckValidationManager : ManagerSingleton<DeckValidationManager>
    {
        public int deckSize = 60;
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetDeckSizeForGameMode(GameMode mode) => deckSize;
    }
}
