// Stand-in for the game's Commerce (only what the mods use).
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes;
namespace RainierClientSDK.source.Commerce
{
    public static class Commerce
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool TryGetCachedShopOffering(string itemSetId, out RainierShopOffering offering) { offering = default; return default; }
    }
}
