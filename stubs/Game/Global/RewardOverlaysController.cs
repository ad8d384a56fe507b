// Stand-in for the game's RewardOverlaysController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class RewardOverlaysController : MonoBehaviour
{
    public Component activeCustomView;
    public OverlayScreenGroup activeOverlay;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateCustomView() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseScreen() { activeCustomView = null; activeOverlay = null; gameObject.SetActive(false); }
}
