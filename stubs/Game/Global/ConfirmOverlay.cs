// Stand-in for the game's ConfirmOverlay (only what the mods use).
using System.Runtime.CompilerServices;
public class ConfirmOverlay : OverlayScreenGroup
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Cancel() { }
}
