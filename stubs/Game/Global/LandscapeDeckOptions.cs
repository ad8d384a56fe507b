// Stand-in for the game's LandscapeDeckOptions (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class LandscapeDeckOptions : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { gameObject.SetActive(false); }
    private LocText deckNameText;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShowPopup(string deckName) { if (deckNameText != null) deckNameText.CurrentText = deckName; gameObject.SetActive(true); }
}
