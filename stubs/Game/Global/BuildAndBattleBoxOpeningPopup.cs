// Stand-in for the game's BuildAndBattleBoxOpeningPopup (only what the mods use).
public class BuildAndBattleBoxOpeningPopup : OverlayScreenGroup
{
}
