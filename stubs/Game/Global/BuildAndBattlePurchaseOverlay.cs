// Stand-in for the game's BuildAndBattlePurchaseOverlay (only what the mods use).
public class BuildAndBattlePurchaseOverlay : OverlayScreenGroup
{
}
