// Stand-in for the game's OverlayScreenGroup (only what the mods use).
public class OverlayScreenGroup : HUBGroupController
{
}
