// Stand-in for the game's BuildAndBattleGenericOverlay (only what the mods use).
public class BuildAndBattleGenericOverlay : OverlayScreenGroup
{
}
