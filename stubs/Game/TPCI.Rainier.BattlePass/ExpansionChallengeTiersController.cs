// Stand-in for the game's ExpansionChallengeTiersController (only what the mods use).
using System.Runtime.CompilerServices;
using EnhancedUI.EnhancedScroller;
using SharedLogicUtils.source.DataTypes;

namespace TPCI.Rainier.BattlePass
{
    public class ExpansionChallengeTiersController
    {
        public EnhancedScroller Scroller;
        [MethodImpl(MethodImplOptions.NoInlining)] public ItemData[] GetRewards(int fromRank, int toRank) => default;
    }
}
