// Stand-in for the game's LanguageSelect (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class LanguageSelect : MonoBehaviour
{
    public bool hasPlayerSelectedLanguage;
    private Button skipDebugButton;
    private Button disablePTCSButton;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Initialize() { gameObject.SetActive(true); }
}
