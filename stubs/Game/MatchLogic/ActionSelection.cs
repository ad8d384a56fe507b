// Stand-in for the game's ActionSelection (only what the mods use).
using System.Collections.Generic;
namespace MatchLogic
{
    public class ActionSelection : MatchLogic.VariableSelection
    {
        public int energyFillDisplayMode;
        public List<ActionOption> options;
    }
}
