// Stand-in for the game's CollectionCarouselObjectsData (only what the mods use).

namespace TPCI.Rainier.CardDex
{
    public class CollectionCarouselObjectsData
    {
        public string setId;
        public CardDexSetProgress setProgress;
    }
}
