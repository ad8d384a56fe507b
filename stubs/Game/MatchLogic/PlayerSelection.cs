// Stand-in for the game's PlayerSelection (only what the mods use).
namespace MatchLogic
{
    public class PlayerSelection
    {
        public string originCardEntityID;
        public VariableSelection variableSelection;
    }
}
