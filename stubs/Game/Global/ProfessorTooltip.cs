// Stand-in for the game's ProfessorTooltip (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class ProfessorTooltip : OverlayScreenGroup
{
    private LocText tooltipText;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateWithText(string text) { Activate(); }
}
