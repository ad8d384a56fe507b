/*
 * Gives keyboard access to the in-match settings menu. The static TryOpen hook reaches the
 * instance the constructor registered, finds the first BattleSettings object in the scene, shows
 * it, and activates this handler on the router, or re-reads the items if the handler is already
 * active. While active, Tick closes the screen once the menu object is gone or inactive, and turns
 * Left/Right into slider or dropdown changes. Any other key goes to the KeyboardNavigator. Rebuild
 * collects the menu's visible selectables top-to-bottom and left-to-right, and labels them with
 * the current slider percentage or dropdown choice. Close hides the game's menu, drops the
 * reference and deactivates the handler.
 */
using System;
using System.Linq;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Accessible form of the in-match battle menu: its sliders, dropdowns and toggles.
    ///
    /// Items are taken from the settings object's own children only, sorted into visual reading
    /// order, and announced through their visible labels.
    ///
    /// The menu is always open while this screen is active — Up/Down moves between options and arrows
    /// adjust the focused slider or dropdown — so Back closes it and hides the game's menu.
    /// </summary>
    internal sealed class BattleSettingsScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static TryOpen can reach the handler; each new instance
        /// replaces the previous one.
        /// </summary>
        private static BattleSettingsScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;

        /// <summary>
        /// The menu being driven; null means closed, which Tick, StateSignature and Rebuild all
        /// check.
        /// </summary>
        private BattleSettings _settings;
        /// <summary>
        /// Keeps the handler from being activated on the router twice, and makes Close run its
        /// teardown only once.
        /// </summary>
        private bool _active;

        public string Name => "Battle menu";

        public BattleSettingsScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = false };
        }

        /// <summary>
        /// The constructor registers the instance in _instance, so the new object is not kept here.
        /// </summary>
        public static void Install(ScreenRouter router)
        {
            new BattleSettingsScreen(router);
            Log.Info("BattleSettingsScreen installed");
        }

        /// <summary>
        /// Patch-side hook: shows the game's battle menu and activates the accessible screen over it.
        /// </summary>
        public static bool TryOpen() => _instance != null && _instance.OpenInternal();

        /// <summary>
        /// Returns false only when no BattleSettings object exists; an exception from Show is
        /// logged and opening still goes ahead.
        /// </summary>
        private bool OpenInternal()
        {
            var settings = FindSettings();
            if (settings == null)
            {
                _router.Speech.Say("Battle menu unavailable", interrupt: true);
                return false;
            }
            _settings = settings;

            try { settings.Show(); } catch (Exception ex) { Log.Error("BattleSettings.Show threw: " + ex.Message); }

            // A second open while already active does not activate again; it re-reads and
            // re-announces the items instead.
            if (!_active)
            {
                _active = true;
                _router.Activate(this);
            }
            else
            {
                Rebuild(announce: true);
            }
            return true;
        }

        private static BattleSettings FindSettings()
        {
            // Inactive objects are included so a hidden menu can be found and then shown; with
            // several matches the first in the unsorted result is used.
            var all = UnityEngine.Object.FindObjectsByType<BattleSettings>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        public void OnEnter()
        {
            Rebuild(announce: true);
        }

        public void OnResume()
        {
            // If the menu has gone away there is nothing to rebuild; the next Tick closes the
            // screen.
            if (_settings == null || !_settings.gameObject.activeInHierarchy) return;
            Rebuild(announce: true);
        }

        public void OnExit() { }

        public void RespeakAll()
        {
            Rebuild(announce: true);
        }

        /// <summary>
        /// The signature changes whenever the focused index or the item count changes, and reads
        /// "dead" once the screen is closed.
        /// </summary>
        public string StateSignature()
        {
            if (_settings == null) return "BattleMenu|dead";
            return $"BattleMenu|{_nav.Index}|{_nav.Count}";
        }

        public void Tick()
        {
            // The game destroyed or hid the menu, so the accessible screen closes with it.
            if (_settings == null || !_settings.gameObject.activeInHierarchy)
            {
                Close();
                return;
            }
            if (!Application.isFocused) return;

            // Arrows adjust the focused slider rather than navigating; this changes through the actual
            // Slider component, so onValueChanged wiring runs exactly as if the game had done it.
            bool right = Input.GetKeyDown(KeyCode.RightArrow);
            bool left = Input.GetKeyDown(KeyCode.LeftArrow);
            if (right || left)
            {
                var sel = _nav.Current;
                if (sel is Slider slider && slider.interactable)
                {
                    // The step is a tenth of the range: a 0–1 slider moves by 0.1 and a 0–100
                    // slider moves by 10. An empty or inverted range falls back to 0.1, and Clamp
                    // keeps the value inside the bounds.
                    float step = (slider.maxValue - slider.minValue) * 0.1f;
                    if (step <= 0f) step = 0.1f;
                    slider.value = Mathf.Clamp(slider.value + (right ? step : -step), slider.minValue, slider.maxValue);
                    // Re-announces the focused item so the new percentage is spoken.
                    _nav.RefocusCurrent(true, true);
                    return;
                }
                if (sel is TMP_Dropdown dd && dd.interactable && dd.options != null && dd.options.Count > 0)
                {
                    // Wraps around both ways. With 3 options, Left from 0 gives (0 - 1 + 3) % 3 =
                    // 2 and Right from 2 gives 0; adding Count keeps the left operand
                    // non-negative, because C# % keeps the sign.
                    dd.value = (dd.value + (right ? 1 : -1) + dd.options.Count) % dd.options.Count;
                    _nav.RefocusCurrent(true, true);
                    return;
                }
            }

            // Up/Down, Back and anything else not handled above go to the navigator.
            _nav.Tick();
        }

        private void Rebuild(bool announce)
        {
            if (_settings == null) return;

            // GetComponentsInChildren(includeInactive:false) already drops rows the game has hidden.
            var items = _settings.GetComponentsInChildren<Selectable>(false)
                .Where(s => s != null && s.gameObject.activeInHierarchy
                            && !(s is Scrollbar))
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();

            // The navigator's list and its options are replaced on every rebuild, so the options
            // are set again here each time.
            _nav.SetItems(items, LabelFor);
            _nav.AllowVertical = true;
            _nav.AllowHorizontal = false;
            // Backing out of the list runs Close, which also hides the game's menu.
            _nav.OnBack = Close;

            if (!announce) return;

            _router.SetCurrentTitle(this, Name);
            _router.Speech.Say(Name, interrupt: true);
            // The first item is queued after the title rather than cutting it off.
            if (items.Count > 0) _nav.FocusFirst(true, false);
            else _router.Speech.Say("No options", interrupt: false);

            // Only the first 12 object names are logged.
            Log.Info($"BattleSettings: {items.Count} items — {string.Join(", ", items.Take(12).Select(s => s.gameObject.name))}");
        }

        private void Close()
        {
            if (!_active) return;
            _active = false;
            // A failing Hide is logged so the reference is still cleared and the router still
            // deactivates the handler.
            try { _settings?.Hide(); } catch (Exception ex) { Log.Error("BattleSettings.Hide threw: " + ex.Message); }
            _settings = null;
            _router.Deactivate(this);
        }

        // ---------- labels ----------

        private static string LabelFor(Selectable s)
        {
            if (s is Slider sl)
            {
                // InverseLerp maps the value into 0–1 within the slider's own range. For example,
                // 30 on a 0–40 slider gives 0.75 and reads "75 percent".
                int pct = Mathf.RoundToInt(Mathf.InverseLerp(sl.minValue, sl.maxValue, sl.value) * 100f);
                return $"{KeyboardNavigator.DefaultLabel(s)}, {pct} percent";
            }
            if (s is TMP_Dropdown dd)
            {
                // A null option list or an out-of-range index gives an empty value, so only the
                // name is spoken.
                string v = dd.options != null && dd.value >= 0 && dd.value < dd.options.Count
                    ? dd.options[dd.value].text : "";
                string name = KeyboardNavigator.DefaultLabel(s);
                return string.IsNullOrEmpty(v) ? name : $"{name}, {v}";
            }
            return KeyboardNavigator.DefaultLabel(s);
        }

        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // Higher items sort first because a larger y makes the score more negative, and x
            // orders items within a row. The 10000 weight lets a y difference outweigh x: y=200,
            // x=50 scores -1999950 and sorts before y=100, x=900 at -999100.
            return -p.y * 10000f + p.x;
        }
    }
}
