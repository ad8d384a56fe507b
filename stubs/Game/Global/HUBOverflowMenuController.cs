// Stand-in for the game's HUBOverflowMenuController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBOverflowMenuController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Dismiss() { gameObject.SetActive(false); }
    public OverlayScreenGroup MyOverlayScreenGroup => GetComponent<OverlayScreenGroup>();
    private OverlayScreenGroup _aboutController;
    private OverlayScreenGroup _tosController;
    private OverlayScreenGroup _privacyController;
    private OverlayScreenGroup _oldSettingsController;
    private OverlayScreenGroup _newSettingsController;
    private OverlayManager overlayManager;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnOverlayGroupActivate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnOverlayGroupDeactivate() { gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnClickSettings(OverlayManager overlayManager) { this.overlayManager = overlayManager; (_newSettingsController ?? _oldSettingsController)?.Activate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnClickAbout() { _aboutController?.Activate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnClickTOS() { _tosController?.Activate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnClickPrivacyPolicy() { _privacyController?.Activate(); }
}
