// Stand-in for the game's InfoPopup (only what the mods use).
public class InfoPopup : OverlayScreenGroup
{
}
