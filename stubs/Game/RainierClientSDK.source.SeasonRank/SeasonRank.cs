// Stand-in for the game's SeasonRank (only what the mods use).
namespace RainierClientSDK.source.SeasonRank
{
    public class SeasonRank
    {
        public static uint exp;
    }
}
