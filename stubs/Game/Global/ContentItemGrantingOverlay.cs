// Stand-in for the game's ContentItemGrantingOverlay (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class ContentItemGrantingOverlay : MonoBehaviour
{
    public Button collectAllButton;
    public ContentItemRewardController currentItem;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnFinalDisplayClick() { OnDeActivate(); }
    private ContentItemResultsDisplay resultsDisplay;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Activate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
}
