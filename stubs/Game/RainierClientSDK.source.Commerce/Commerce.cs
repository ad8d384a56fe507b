// Stand-in for the game's Commerce (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes;
namespace RainierClientSDK.source.Commerce
{
    public static class Commerce
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TryGetCachedShopOffering(string itemSetId, out RainierShopOffering offering) { return cachedOfferings.TryGetValue(itemSetId ?? "", out offering); }
        public static Dictionary<string, RainierShopOffering> cachedOfferings = new Dictionary<string, RainierShopOffering>();
    }
}
