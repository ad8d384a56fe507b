// Stand-in for the game's LanguageSelectionButton (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
public class LanguageSelectionButton : MonoBehaviour
{
    public string localeLabel;
    public string localeTag;
    private Button _myButton;
}
