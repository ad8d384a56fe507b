// Stand-in for the game's HUBOverflowSettingsController (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using TMPro;
public class HUBOverflowSettingsController : MonoBehaviour
{
    private Button _migrateButton;
    private GameObject _migrateGroup;
    private Slider _musicSlider;
    private Slider _sfxSlider;
    private TMP_Dropdown _resolutionsSelector;
    private Toggle _fullScreenToggle;
    private Toggle _cardHoverEnabledToggle;
    private Toggle _useReducedBoardFXToggle;
}
