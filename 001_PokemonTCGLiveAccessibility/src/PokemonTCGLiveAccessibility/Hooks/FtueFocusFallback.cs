/*
 * Presents the tutorial's highlighted control through a single-item keyboard navigator whenever no
 * screen handler is active. Install must run before Tick, which is called each frame. Tick forgets
 * the shown element when a handler is active or nothing usable is focused. It loads and announces
 * a newly focused element once, then forwards the tick to the navigator.
 */
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Screens;
using PokemonTCGLiveAccessibility.Util;
using System.Collections.Generic;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class FtueFocusFallback
    {
        private static ScreenRouter _router;
        private static KeyboardNavigator _nav;

        private static Selectable _shown;

        public static void Install(ScreenRouter router)
        {
            _router = router;
            _nav = new KeyboardNavigator(router.Speech)
            {
                AllowTab = false,
                GroupName = "Tutorial",
            };
        }

        public static void Tick()
        {
            if (_router == null || _nav == null) return;

            // Clearing _shown here means the element is announced again once the handler closes.
            if (_router.Active != null) { _shown = null; return; }

            Selectable f = FTUEHook.FtueIsRunning ? FTUEHook.FocusedElement : null;
            if (f == null || !f.isActiveAndEnabled) { _shown = null; return; }

            if (f != _shown)
            {
                _shown = f;
                // A Toggle switches the navigator into radio-toggle mode; any other control turns
                // that mode off.
                _nav.RadioToggleMode = f is Toggle;
                _nav.SetItems(new List<Selectable> { f });
                _nav.FocusFirst(announce: true);

                Log.Info("FTUE fallback presenting: " + f.gameObject.name);
            }

            _nav.Tick();
        }
    }
}
