// Stand-in for the game's SelectionGroup (only what the mods use).
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace MatchLogic
{
    public class SelectionGroup
    {
        public int maxAmount;
        public int minAmount;
        public List<EntityOption> selectedOptions;
        public ReadOnlyCollection<EntityOption> validOptions;
    }
}
