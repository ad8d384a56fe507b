// Stand-in for the game's DeckStatsOverlayController (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class DeckStatsOverlayController : HUBGroupController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    private LocText winsLabel;
    private LocText lossesLabel;
    private LocText winLossRatioLabel;
}
