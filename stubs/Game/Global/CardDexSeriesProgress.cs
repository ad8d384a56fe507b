// Stand-in for the game's CardDexSeriesProgress (only what the mods use).
using System.Collections.Generic;
using SharedLogicUtils.source.CardDex;
public class CardDexSeriesProgress
{
    public Dictionary<CardDexClassification, CardDexProgress> SeriesProgress;
}
