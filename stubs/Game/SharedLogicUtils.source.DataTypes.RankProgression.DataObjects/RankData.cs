// Stand-in for the game's RankData (only what the mods use).
namespace SharedLogicUtils.source.DataTypes.RankProgression.DataObjects
{
    public class RankData
    {
        public string rankName;
        public uint expLimit;
    }
}
