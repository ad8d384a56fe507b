// Stand-in for the game's ReparentSelection (only what the mods use).
using System.Collections.Generic;
namespace MatchLogic
{
    public class ReparentSelection : MatchLogic.VariableSelection
    {
        public int maxReparentedOptions;
        public int minReparentedOptions;
        public List<ReparentOption> reparentOptions;
        public bool unlimitedReparent;
    }
}
