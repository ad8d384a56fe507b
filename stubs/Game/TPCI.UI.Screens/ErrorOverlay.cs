// Stand-in for the game's ErrorOverlay (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.UI.Screens
{
    public class ErrorOverlay : OverlayScreenGroup
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
    }
}
