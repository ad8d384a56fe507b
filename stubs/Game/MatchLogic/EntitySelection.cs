// Stand-in for the game's EntitySelection (only what the mods use).
using System.Collections.Generic;
namespace MatchLogic
{
    public class EntitySelection : MatchLogic.VariableSelection
    {
        public List<SelectionGroup> selectionGroups;
        public int totalMaxAmount;
        public int totalMinAmount;
    }
}
