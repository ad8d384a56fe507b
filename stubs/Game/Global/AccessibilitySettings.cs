// Stand-in for the game's AccessibilitySettings (only what the mods use).
public class AccessibilitySettings
{
    public GameSetting<CardFoilAnimOption> CardFoilAnim = new GameSetting<CardFoilAnimOption>();
    public GameSetting<bool> GameBoardAnim = new GameSetting<bool>();
    public GameSetting<bool> UseCardBattleVFX = new GameSetting<bool>();
    public GameSetting<bool> UseFrontEndVFX = new GameSetting<bool>();
}
