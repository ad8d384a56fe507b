// Stand-in for the game's DamageSelection (only what the mods use).
using System.Collections.Generic;
namespace MatchLogic
{
    public class DamageSelection : MatchLogic.VariableSelection
    {
        public List<DamageSelectionFinal> finalDamageSelections;
        public List<DamageSelectionEntry> fromDamageSelections;
        public int maxMovableDamageTotal;
        public int maxRecvDamageSingle;
        public int maxTargetSelectionCount;
        public int minMovableDamageTotal;
        public int minRecvDamageSingle;
        public int minTargetSelectionCount;
        public List<DamageSelectionEntry> toDamageSelections;
    }
}
