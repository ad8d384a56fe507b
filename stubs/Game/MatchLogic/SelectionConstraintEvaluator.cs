// Stand-in for the game's SelectionConstraintEvaluator (only what the mods use).
using System.Runtime.CompilerServices;
namespace MatchLogic
{
    public class SelectionConstraintEvaluator<T>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool AreMinimumConstraintsSatisfied() { return minimumSatisfied; }
        public bool minimumSatisfied;
    }
}
