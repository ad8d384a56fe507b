// Stand-in for the game's BuildAndBattleDeckInspectorController (only what the mods use).
public class BuildAndBattleDeckInspectorController : OverlayScreenGroup
{
}
