// Stand-in for the game's ReparentDamageConstraintEvaluator (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace MatchLogic
{
    public class ReparentDamageConstraintEvaluator : MatchLogic.SelectionConstraintEvaluator<MatchLogic.DamageSelection>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetCardsWithDistributableDamage(string sourceId) { return distributableDamageCards; }
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetEntityIDsForValidDamageReceivers(string sourceId) { return validDamageReceivers; }
        public List<string> distributableDamageCards = new List<string>();
        public List<string> validDamageReceivers = new List<string>();
    }
}
