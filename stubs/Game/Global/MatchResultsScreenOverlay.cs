// Stand-in for the game's MatchResultsScreenOverlay (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class MatchResultsScreenOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetButtonTappedFlag() { buttonTapped = true; }
    private Button returnToMainMenuButton;
    public bool buttonTapped;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show(bool won, string gameEndReasonLocID) { gameObject.SetActive(true); }
}
