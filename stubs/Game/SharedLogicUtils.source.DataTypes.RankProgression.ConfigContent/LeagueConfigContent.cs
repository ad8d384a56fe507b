// Stand-in for the game's LeagueConfigContent (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;
namespace SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent
{
    public class LeagueConfigContent
    {
        public List<LeagueData> leagueData = new List<LeagueData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public LeagueData GetLeagueDataByEXP(uint exp) { foreach (var l in leagueData) foreach (var r in l.rankData) if (exp < r.expLimit) return l; return leagueData.Count > 0 ? leagueData[leagueData.Count - 1] : null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public RankData GetRankByEXP(uint exp) { RankData last = null; foreach (var l in leagueData) foreach (var r in l.rankData) { if (exp < r.expLimit) return r; last = r; } return last; }
    }
}
