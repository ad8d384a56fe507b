// Stand-in for the game's CardDexClassification (only what the mods use).
namespace SharedLogicUtils.source.CardDex
{
    public enum CardDexClassification { REGULAR = 0 }
}
