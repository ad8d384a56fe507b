// Stand-in for the game's ScreenOverlays (only what the mods use).
public class ScreenOverlays
{
    public OverlayScreenGroup seasonResetOverlay;
}
