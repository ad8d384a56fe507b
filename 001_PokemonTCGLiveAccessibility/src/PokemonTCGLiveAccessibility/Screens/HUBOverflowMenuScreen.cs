using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// "Menu" (⊙ overflow) MENU screen.
    ///
    /// We drive the menu from `HUBOverflowMenuController` directly:
    ///
    ///   1. `OnOverlayGroupActivate` postfix on the controller — fires when the
    ///      overflow overlay opens.
    ///   2. On entry we walk `MyOverlayScreenGroup`'s children for Buttons and
    ///      run them through the same KeyboardNavigator used everywhere else.
    ///      About / Terms of Use / Privacy Notice each live in their own
    ///      `OverlayScreenGroup` — those are handled by HUBOverflowSubOverlayScreen.
    ///   3. On exit (`OnOverlayGroupDeactivate` postfix, or the group going
    ///      inactive), we deactivate this handler.
    /// </summary>
    internal sealed class HUBOverflowMenuScreen : IScreenHandler
    {
        // Singleton so the static Harmony postfixes reach the handler instance.
        private static HUBOverflowMenuScreen _instance;

        /// <summary>
        /// The router that activates and deactivates this handler; it also supplies the speech
        /// output shared with the navigator.
        /// </summary>
        private readonly ScreenRouter _router;
        private HUBOverflowMenuController _controller;
        /// <summary>
        /// True between the router activation and the matching deactivation; both postfixes and
        /// Tick check it so the router never sees a second Activate or Deactivate.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Cleared on each entry so the screen name is spoken once per opening, not on every
        /// rebuild or resume.
        /// </summary>
        private bool _hasAnnounced;

        private readonly KeyboardNavigator _nav;

        public string Name => "Menu";

        public HUBOverflowMenuScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // Tab is allowed here, while the sub-overlay navigator turns it off.
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = true };
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance, so the object created here is the one
            // the postfixes reach.
            new HUBOverflowMenuScreen(router);

            var activate = AccessTools.Method(typeof(HUBOverflowMenuController), "OnOverlayGroupActivate");
            // Without the activate hook the menu is never picked up, so the deactivate hook is
            // skipped too.
            if (activate == null)
            {
                Log.Error("HUBOverflowMenuScreen: could not resolve HUBOverflowMenuController.OnOverlayGroupActivate");
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(typeof(HUBOverflowMenuScreen).GetMethod(
                nameof(Activate_Postfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));

            var deactivate = AccessTools.Method(typeof(HUBOverflowMenuController), "OnOverlayGroupDeactivate");
            // The deactivate hook is optional, because Tick also notices when the group goes
            // inactive.
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(typeof(HUBOverflowMenuScreen).GetMethod(
                    nameof(Deactivate_Postfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            }
            Log.Info("HUBOverflowMenuScreen installed");
        }

        private static void Activate_Postfix(HUBOverflowMenuController __instance)
        {
            if (_instance == null) return;
            // Re-shown while already active → keep using same group, just refresh.
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                _instance.Rebuild(announce: true);
            }
        }

        private static void Deactivate_Postfix(HUBOverflowMenuController __instance)
        {
            if (_instance == null) return;
            // Only the controller that opened this handler may close it; a deactivate from another
            // instance is ignored.
            if (_instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            // Cleared after Deactivate so StateSignature reports "dead" and Rebuild does nothing
            // until the next activation.
            _instance._controller = null;
        }

        public void OnEnter() { _hasAnnounced = false; Rebuild(announce: true); }
        public void OnResume() { Rebuild(announce: true); }
        public void OnExit() { }
        public void RespeakAll() => Rebuild(announce: true);

        public string StateSignature()
        {
            // A fixed signature for the closed state, so the router sees no change while nothing
            // is open.
            if (_controller == null) return "Menu|dead";
            // Changes whenever focus moves or the button count changes, for example "Menu|2|5".
            return $"Menu|{_nav.Index}|{_nav.Count}";
        }

        public void Tick()
        {
            // Self-deactivate if the overlay group has been torn down without firing OnOverlayGroupDeactivate.
            if (_controller == null) { _active = false; _router.Deactivate(this); return; }
            // No navigation input is handled while the game window is unfocused; the teardown
            // checks above still run.
            if (!Application.isFocused) return;
            var grp = _controller.MyOverlayScreenGroup;
            // Covers the group being destroyed or hidden without a deactivate call; both cases end
            // this handler.
            if (grp == null || !grp.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _controller = null;
                return;
            }
            _nav.Tick();
        }

        /// <summary>
        /// Buttons live on `MyOverlayScreenGroup`. We exclude close chrome
        /// ("Close", "CloseTransparent") — Back dismisses the overlay instead.
        /// The about/TOS/privacy entries open sub-groups, each handled by
        /// HUBOverflowSubOverlayScreen.
        ///
        /// Order: top-to-bottom, then left-to-right by screen position.
        /// </summary>
        private void Rebuild(bool announce)
        {
            if (_controller == null) return;
            var grp = _controller.MyOverlayScreenGroup;

            // Exclude the HUB top-bar persistent nav buttons and the settings button.
            var topBarButtons = TopBarButtons();
            // A missing group gives an empty list, so the navigator is cleared rather than left
            // holding stale buttons.
            var items = grp != null
                ? grp.GetComponentsInChildren<Button>(false)
                     .Where(b => b.isActiveAndEnabled)
                     .Where(b => !IsCloseChrome(b.gameObject.name))
                     .Where(b => !topBarButtons.Contains(b))
                     .Cast<Selectable>()
                     .OrderBy(s => ReadingOrder(s.transform))
                     .ToList()
                : new List<Selectable>();
            _nav.SetItems(items);
            // A single vertical list, so every arrow key steps through reading order.
            _nav.ForceFlatVertical();
            // Null-conditional because Tick may clear _controller before Back is handled.
            _nav.OnBack = () => _controller?.Dismiss();

            if (!announce) return;
            if (!_hasAnnounced) { _router.Speech.Say(Name); _hasAnnounced = true; }
            // Focus is placed only when there are buttons; an empty menu speaks just its name,
            // once.
            if (items.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
            // Only the first 16 names are logged, to keep the line short.
            Log.Info($"Menu: {items.Count} buttons — {string.Join(", ", items.Take(16).Select(s => s.gameObject.name))}");
        }

        public static bool TryOpen()
        {
            // Acts as a toggle: if the menu is already open, this call dismisses it.
            if (_instance != null && _instance._active) { _instance._controller?.Dismiss(); return true; }
            // Trigger the HUB's own ⊙ button so the menu opens through its regular path.
            var hub = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (hub == null) return false;
            // The settings button is stored as a Transform, so its Button component is looked up
            // from it.
            var btnTransform = ReadField<Transform>(hub, "settingsButton");
            var btn = btnTransform != null ? btnTransform.GetComponent<Button>() : null;
            // Returns false without clicking when the button is hidden or not interactable, so the
            // caller can tell nothing opened.
            if (btn == null || !btn.isActiveAndEnabled || !btn.IsInteractable()) return false;
            btn.onClick?.Invoke();
            return true;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks base types because Type.GetField does not return private fields declared on a
            // base class.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, System.Reflection.BindingFlags.Instance |
                                         System.Reflection.BindingFlags.Public |
                                         System.Reflection.BindingFlags.NonPublic);
                // Stops at the first type that declares the name, even if the value is not a T; in
                // that case it returns null.
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static bool IsCloseChrome(string name) =>
            name == "Close" || name == "CloseTransparent";

        /// <summary>
        /// Collects the HUB top bar's persistent nav buttons and its settings button
        /// from the live `HUBTopController_L`, so they are left out of the menu list.
        /// </summary>
        private static HashSet<Selectable> TopBarButtons()
        {
            // Returns an empty set when no top controller exists, so nothing gets excluded.
            var result = new HashSet<Selectable>();
            var hub = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (hub == null) return result;

            var groups = ReadField<List<PersistentNavButtonGroup>>(hub, "persistentNavButtons");
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    // Null entries in the list are skipped instead of throwing.
                    var navButton = group != null ? ReadField<Button>(group, "navButton") : null;
                    if (navButton != null) result.Add(navButton);
                }
            }

            var settingsTransform = ReadField<Transform>(hub, "settingsButton");
            var settings = settingsTransform != null ? settingsTransform.GetComponent<Button>() : null;
            if (settings != null) result.Add(settings);
            return result;
        }

        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // Rows outweigh columns: higher y sorts first, and x only breaks ties. For example, (x
            // 300, y 100) gives -999700 and sorts before (x 0, y 50) at -500000. This assumes row
            // gaps outweigh x / 10000.
            return -p.y * 10_000f + p.x;
        }
    }
}
