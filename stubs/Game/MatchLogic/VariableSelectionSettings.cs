// Stand-in for the game's VariableSelectionSettings (only what the mods use).
namespace MatchLogic
{
    public class VariableSelectionSettings
    {
        public enum SelectionMethod {  }
    }
}
