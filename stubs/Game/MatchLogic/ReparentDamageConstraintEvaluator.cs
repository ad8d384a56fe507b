// Stand-in for the game's ReparentDamageConstraintEvaluator (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace MatchLogic
{
    public class ReparentDamageConstraintEvaluator : MatchLogic.SelectionConstraintEvaluator<MatchLogic.DamageSelection>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetCardsWithDistributableDamage(string sourceId) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetEntityIDsForValidDamageReceivers(string sourceId) { return default; }
    }
}
