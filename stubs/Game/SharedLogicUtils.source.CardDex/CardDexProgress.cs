// Stand-in for the game's CardDexProgress (only what the mods use).
namespace SharedLogicUtils.source.CardDex
{
    public class CardDexProgress
    {
        public int CardProgress;
        public int CardTotal;
    }
}
