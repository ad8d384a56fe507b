// Stand-in for the game's LeagueData (only what the mods use).
using System.Collections.Generic;
namespace SharedLogicUtils.source.DataTypes.RankProgression.DataObjects
{
    public class LeagueData
    {
        public string leagueName;
        public List<RankData> rankData = new List<RankData>();
    }
}
