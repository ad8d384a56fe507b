// Stand-in for the game's CardDexSeriesObjectsData (only what the mods use).
using System;

namespace TPCI.Rainier.CardDex
{
    public class CardDexSeriesObjectsData
    {
        public Action<CardDexSeriesProgress, string> onSelectSeries;
        public string seriesId;
        public CardDexSeriesProgress seriesProgress;
    }
}
