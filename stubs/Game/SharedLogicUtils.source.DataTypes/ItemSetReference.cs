// Stand-in for the game's ItemSetReference (only what the mods use).
using System.Runtime.CompilerServices;
namespace SharedLogicUtils.source.DataTypes
{
    public class ItemSetReference
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetAvailableCount() { return availableCount; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsUnlimited() { return unlimited; }
        public int availableCount;
        public bool unlimited;
    }
}
