// Stand-in for the game's InfoPopup (only what the mods use).
using System.Runtime.CompilerServices;
public class InfoPopup : OverlayScreenGroup
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
}
