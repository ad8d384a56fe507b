// Stand-in for the game's AccessibilitySettings (only what the mods use).
public class AccessibilitySettings
{
    public GameSetting<CardFoilAnimOption> CardFoilAnim;
    public GameSetting<bool> GameBoardAnim;
    public GameSetting<bool> UseCardBattleVFX;
    public GameSetting<bool> UseFrontEndVFX;
}
