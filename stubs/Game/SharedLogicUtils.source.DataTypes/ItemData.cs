// Stand-in for the game's ItemData (only what the mods use).
namespace SharedLogicUtils.source.DataTypes
{
    public struct ItemData
    {
        public int amount;
        public string clientId;
        public string contentLocId;
        public ItemData.ItemType itemType;
        public enum ItemType { None = 0, Invalid = 1, Card = 2, CardItem = 3, Coin = 4, Coinpurse = 5, Currency = 6, CurrencyTypeII = 7, PrismBundle = 8, PrismStar = 9, StaminaCrystal = 10, BattlePassCrystal = 11, Gold = 12, Avatar = 13, AvatarItem = 14, Avatars = 15, BLABBox = 16, Booster = 17, CardBox = 18, CardSleeve = 19, Content = 20, Deck = 21, DeckBox = 22, Deckbox = 23, DevWhite = 24, Emblem = 25, Energy = 26, Feature = 27, GenericDeck = 28, PL = 29, PTCGP = 30, Pack = 31, RealMoney = 32, Sleeve = 33, WonderPick = 34 }
    }
}
