// Stand-in for the game's DeckEditorGameMode (only what the mods use).
using MatchLogic;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class DeckEditorGameMode
    {
        public static GameMode CurrentGameMode { get; set; }
    }
}
