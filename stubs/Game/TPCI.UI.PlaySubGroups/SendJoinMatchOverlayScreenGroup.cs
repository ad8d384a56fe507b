// Stand-in for the game's SendJoinMatchOverlayScreenGroup (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.UI.PlaySubGroups
{
    public class SendJoinMatchOverlayScreenGroup : OverlayScreenGroup
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { }
    }
}
