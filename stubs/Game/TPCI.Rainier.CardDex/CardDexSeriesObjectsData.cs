// Stand-in for the game's CardDexSeriesObjectsData (only what the mods use).
using System;

namespace TPCI.Rainier.CardDex
{
    public class CardDexSeriesObjectsData
    {
        public Action<Unk_SeriesProgress, string> onSelectSeries;
        public string seriesId;
        public Unk_SeriesProgress seriesProgress;
    }
}
