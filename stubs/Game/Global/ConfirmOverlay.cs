// Stand-in for the game's ConfirmOverlay (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class ConfirmOverlay : OverlayScreenGroup
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Cancel() { OnDeActivate(); }
    private LocText titleLocText;
    private LocText messageLocText;
}
