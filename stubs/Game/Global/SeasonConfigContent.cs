// Stand-in for the game's SeasonConfigContent (only what the mods use).
using SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent;
public class SeasonConfigContent
{
    public LeagueConfigContent leagueConfigContent;
}
