// Stand-in for the game's CardDexSetProgress (only what the mods use).
using System.Collections.Generic;
using SharedLogicUtils.source.CardDex;
public class CardDexSetProgress
{
    public bool HasNewCards;
    public Dictionary<CardDexClassification, CardDexProgress> SetProgress;
}
