// Stand-in for the game's DeckValidityOverlay (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class DeckValidityOverlay : HUBGroupController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    private LocText leftCancelCloseLocText;
    private Button exitButton;
    private LocText bottomSummary;
    private RectTransform deckValidityDrawer;
}
