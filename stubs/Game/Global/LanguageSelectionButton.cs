// Stand-in for the game's LanguageSelectionButton (only what the mods use).
using UnityEngine;
public class LanguageSelectionButton : MonoBehaviour
{
    public string localeLabel;
    public string localeTag;
}
