// Stand-in for the game's RainierShopOffering (only what the mods use).
using System.Collections.Generic;
namespace SharedLogicUtils.source.DataTypes
{
    public class RainierShopOffering
    {
        public Dictionary<CurrencyType, int> PriceEntry;
    }
}
