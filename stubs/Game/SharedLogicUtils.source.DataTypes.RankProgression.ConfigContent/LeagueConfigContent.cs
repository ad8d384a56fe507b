// Stand-in for the game's LeagueConfigContent (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;
namespace SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent
{
    public class LeagueConfigContent
    {
        public List<LeagueData> leagueData;
        [MethodImpl(MethodImplOptions.NoInlining)] public LeagueData GetLeagueDataByEXP(uint exp) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public RankData GetRankByEXP(uint exp) { return default; }
    }
}
