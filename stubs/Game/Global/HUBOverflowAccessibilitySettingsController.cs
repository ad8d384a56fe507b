// Stand-in for the game's HUBOverflowAccessibilitySettingsController (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using TPCI.Localization;
public class HUBOverflowAccessibilitySettingsController : MonoBehaviour
{
    private Toggle _gameBoardAnimsVFXToggle;
    private LocText _gameBoardAnimsDescription;
    private LocText _gameBoardAnimsVFXLabel;
    private Selector _cardFoilAnimsSelector;
    private LocText _cardFoilAnimsDescription;
    private Toggle _useAmbientFrontEndVFXToggle;
    private LocText _useAmbientFrontEndVFXDescription;
    private LocText _useAmbientFrontEndVFXLabel;
    private Toggle _useCardBattleVFXToggle;
    private LocText _useCardBattleVFXDescription;
    private LocText _useCardBattleVFXLabel;
}
