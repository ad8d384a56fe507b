// Stand-in for the game's LanguageSelect (only what the mods use).
using UnityEngine;
public class LanguageSelect : MonoBehaviour
{
    public bool hasPlayerSelectedLanguage;
}
