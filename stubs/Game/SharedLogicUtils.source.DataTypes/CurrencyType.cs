// Stand-in for the game's CurrencyType (only what the mods use).
namespace SharedLogicUtils.source.DataTypes
{
    public enum CurrencyType { BattlePassStars = 0, CURRENCY_TYPE_COINS = 1, CURRENCY_TYPE_CREDITS = 2, CURRENCY_TYPE_CRYSTALS = 3, CURRENCY_TYPE_KEYS = 4, CURRENCY_TYPE_TOKENS = 5, Coins = 6, CurrencyHighTier = 7, Energy = 8, EnergyCoin = 9, Gold = 10, GrassEn = 11, HourGlass = 12, PTCGGold = 13, PTCGP = 14, PTTRCrystals = 15, PrismBundle = 16, PrismStar = 17, RealMoney = 18, StarDustBalance = 19, WonderPick = 20 }
}
