// Stand-in for the game's FriendOptionsOverlayScreenGroup (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.UI.PlaySubGroups
{
    public class FriendOptionsOverlayScreenGroup : OverlayScreenGroup
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { }
    }
}
