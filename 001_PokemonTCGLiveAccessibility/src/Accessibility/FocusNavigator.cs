/*
 * Points a one-item GridNavigator at the Selectable the tutorial (FTUE) currently highlights, but
 * only while no ScreenManager screen is active. Initialize must be called before Refresh does
 * anything. Refresh re-targets the navigator only when the highlighted element changes.
 */
using System.Collections.Generic;
using Accessibility.MessageReader;
using UnityEngine.UI;

namespace Accessibility;

internal static class FocusNavigator
{
    private static ScreenManager _screens;
    private static GridNavigator _navigator;
    private static Selectable _lastFocused;

    public static void Initialize(ScreenManager screens)
    {
        _screens = screens;
        _navigator = new GridNavigator(screens.Speech) { AllowTab = false, GroupName = "Tutorial" };
    }

    public static void Refresh()
    {
        if (_screens == null || _navigator == null)
            return;
        // Forgetting the last target here means the same tutorial element is targeted again once
        // the screen closes.
        if (_screens.Active != null)
        {
            _lastFocused = null;
            return;
        }

        var focused = FtueState.FtueIsRunning ? FtueState.FocusedElement : null;
        // A destroyed or inactive element is treated as no target.
        if (focused == null || !focused.isActiveAndEnabled)
        {
            _lastFocused = null;
            return;
        }

        if (focused != _lastFocused)
        {
            _lastFocused = focused;
            _navigator.RadioToggleMode = focused is Toggle;
            _navigator.SetItems(new List<Selectable> { focused }, null);
            _navigator.MoveHorizontal(true, true);
            FileLogger.Log("[PTCGAccess] FTUE nav target: " + focused.gameObject.name);
        }
        // This runs on every Refresh that reaches here, even when the target is unchanged.
        _navigator.ResetPosition();
    }
}
