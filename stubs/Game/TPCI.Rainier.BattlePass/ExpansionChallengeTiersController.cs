// Stand-in for the game's ExpansionChallengeTiersController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EnhancedUI.EnhancedScroller;
using SharedLogicUtils.source.DataTypes;
using UnityEngine;

namespace TPCI.Rainier.BattlePass
{
    public class ExpansionChallengeTiersController : MonoBehaviour
    {
        public EnhancedScroller Scroller;
        private GameObject collectAllHolder;
        public Dictionary<int, ItemData[]> rankRewards = new Dictionary<int, ItemData[]>();
        [MethodImpl(MethodImplOptions.NoInlining)] public ItemData[] GetRewards(int fromRank, int toRank)
        {
            var result = new List<ItemData>();
            for (int r = fromRank; r <= toRank; r++)
                if (rankRewards.TryGetValue(r, out var items)) result.AddRange(items);
            return result.ToArray();
        }
    }
}
