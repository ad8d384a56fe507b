using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Handles the *About* / *Terms of Use* / *Privacy Notice* sub-overlays that
    /// `HUBOverflowMenuController` opens after the user picks one of the menu
    /// rows.
    ///
    /// Each of the three entry points is postfixed on the controller
    /// (`OnClickAbout` / `OnClickTOS` / `OnClickPrivacyPolicy`). We grab the
    /// `OverlayManager` and the per-panel `OverlayScreenGroup` from the
    /// controller's fields via reflection, then drive our own
    /// `ScreenHandler` off the active group.
    ///
    /// Closing convention: Back closes the overlay through the OverlayManager;
    /// Tick notices when the group was closed some other way and deactivates.
    /// </summary>
    internal sealed class HUBOverflowSubOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// A single instance serves all three panels; only the name and group change with each
        /// Open.
        /// </summary>
        private static HUBOverflowSubOverlayScreen _instance;
        private readonly ScreenRouter _router;

        private readonly KeyboardNavigator _nav;
        /// <summary>
        /// Read from the menu controller on every Open; if it is null, IsStillOpen falls back to
        /// the group being active.
        /// </summary>
        private OverlayManager _overlayManager;
        private OverlayScreenGroup _group;
        private bool _active;

        // Friendly heading per panel — set in Open, used as the announced screen name.
        private string _panelName = "About";

        public string Name => _panelName;

        public HUBOverflowSubOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // Tab is off here, unlike the menu navigator.
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = false };
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new HUBOverflowSubOverlayScreen(router);

            Hook(harmony, "OnClickAbout", nameof(About_Postfix));
            Hook(harmony, "OnClickTOS", nameof(TOS_Postfix));
            Hook(harmony, "OnClickPrivacyPolicy", nameof(Privacy_Postfix));
            Log.Info("HUBOverflowSubOverlayScreen installed");
        }

        private static void Hook(Harmony harmony, string method, string postfix)
        {
            var target = AccessTools.Method(typeof(HUBOverflowMenuController), method);
            if (target == null) { Log.Error($"HUBOverflowSubOverlayScreen: could not resolve {method}"); return; }
            // A missing target logs an error and skips only that panel's hook; the other two still
            // install.
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(HUBOverflowSubOverlayScreen).GetMethod(
                postfix, BindingFlags.Static | BindingFlags.NonPublic)));
        }

        // ===== Entry postfixes =====

        private static void About_Postfix(HUBOverflowMenuController __instance) =>
            Open(__instance, "_aboutController", LocOr("overflow_about", "About"));

        private static void TOS_Postfix(HUBOverflowMenuController __instance) =>
            Open(__instance, "_tosController", LocOr("overflow_termsofuse", "Terms of Use"));

        private static void Privacy_Postfix(HUBOverflowMenuController __instance) =>
            Open(__instance, "_privacyController", LocOr("overflow_privacynotice", "Privacy Notice"));

        /// <summary>
        /// Exceptions are caught and logged, so a failure here never reaches the game's own click
        /// handler.
        /// </summary>
        private static void Open(HUBOverflowMenuController ctrl, string field, string name)
        {
            try
            {
                if (_instance == null || ctrl == null) return;
                var grp = ReadField<OverlayScreenGroup>(ctrl, field);
                if (grp == null) { Log.Warn($"HUBOverflowSubOverlayScreen: {field} was null"); return; }
                _instance._overlayManager = ReadField<OverlayManager>(ctrl, "overlayManager");
                _instance._group = grp;
                _instance._panelName = name;
                // Switching panels while one is active only re-announces, with no second router
                // activation.
                if (!_instance._active)
                {
                    _instance._active = true;
                    _instance._router.Activate(_instance);
                }
                else _instance.Rebuild(announce: true);
            }
            catch (Exception ex) { Log.Error($"HUBOverflowSubOverlayScreen.Open threw: {ex.Message}"); }
        }

        public void OnEnter() => Rebuild(announce: true);
        public void OnResume()
        {
            // The router may call resume after the overlay already closed; rebuilding then would
            // speak a panel that is gone.
            if (!IsStillOpen()) return;   // already closed; skip late onResume
            Rebuild(announce: true);
        }
        public void OnExit() { }

        public void RespeakAll() => Rebuild(announce: true);

        public string StateSignature()
        {
            // The panel name is part of the signature, so moving from About to Terms counts as a
            // change even when index and count match.
            if (!IsStillOpen()) return "SubOverlay|dead";
            return $"SubOverlay|{_panelName}|{_nav.Index}|{_nav.Count}";
        }

        public void Tick()
        {
            // Close runs once the overlay is no longer open, however it was closed, so the handler
            // never outlives its panel.
            if (!IsStillOpen()) { Close(); return; }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        /// <summary>
        /// Every active button under the group except close chrome becomes
        /// navigable; Back closes the panel. Non-button TMP text (headings,
        /// paragraphs) isn't navigable but is read out with the title.
        /// </summary>
        private void Rebuild(bool announce)
        {
            if (_group == null) return;
            // Force a layout pass so positions are current before computing reading order.
            if (_group.transform is RectTransform rt)
            {
                // Position-based ordering reads world positions, which can be stale on the frame
                // the panel opens before layout runs.
                Canvas.ForceUpdateCanvases();
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
            var buttons = _group.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .Where(b => !IsCloseChrome(b.gameObject.name))
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            // Unlike the menu, labels come from DefaultLabelOrText.
            _nav.SetItems(buttons, DefaultLabelOrText);
            _nav.ForceFlatVertical();
            _nav.OnBack = Close;

            if (!announce) return;
            _router.SetCurrentTitle(this, _panelName);
            var body = BuildBodyText(buttons);
            // When there is no body text, only the title is spoken, so no trailing ". " is left.
            var combined = string.IsNullOrWhiteSpace(body) ? _panelName : $"{_panelName}. {body}";
            _router.Speech.Say(combined);
            // The title and body are said before first focus, so the button label follows them.
            if (buttons.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
            Log.Info($"SubOverlay '{_panelName}': {buttons.Count} buttons — {string.Join(", ", buttons.Take(12).Select(s => s.gameObject.name))}");
        }

        /// <summary>
        /// Walk the group's TMP texts and concatenate the non-empty ones in
        /// reading order, skipping those that belong to a button (those are
        /// readable via their own focus). Empty texts fall back to their
        /// LocText's current text or its resource id lookup.
        /// </summary>
        private string BuildBodyText(List<Selectable> buttons)
        {
            if (_group == null) return "";
            var seen = new HashSet<int>();
            var pieces = new List<(float sort, string text)>();
            foreach (var t in _group.GetComponentsInChildren<TMP_Text>(false))
            {
                if (t == null) continue;
                // Text under any Button is skipped; it is spoken when that button is focused.
                if (t.GetComponentInParent<Button>() != null) continue;   // belongs to a button label
                // Instance IDs guard against the same text component being added twice.
                if (!seen.Add(t.GetInstanceID())) continue;
                var s = t.text;
                if (string.IsNullOrWhiteSpace(s))
                {
                    var loc = t.GetComponent<LocText>();
                    if (loc != null)
                    {
                        s = loc.CurrentText;
                        // Localization is tried only when the LocText's current text is also
                        // blank; a null result becomes empty and the text is skipped.
                        if (string.IsNullOrWhiteSpace(s) && !string.IsNullOrEmpty(loc.resourceId))
                            s = Hooks.LocalizationHook.Get(loc.resourceId) ?? "";
                    }
                }
                if (string.IsNullOrWhiteSpace(s)) continue;
                pieces.Add((ReadingOrder(t.transform), s.Trim()));
            }
            // Pieces are joined with ". " so the speech output pauses between paragraphs.
            return string.Join(". ", pieces.OrderBy(p => p.sort).Select(p => p.text));
        }

        private void Close()
        {
            // Guards re-entry: Back and Tick can both reach Close, but only the first call acts.
            if (!_active) return;
            _active = false;
            try
            {
                // The overlay is closed only if it is still open, so a panel closed by the game is
                // not closed twice.
                if (_overlayManager != null && _group != null && _overlayManager.IsOverlayOpen(_group))
                    _overlayManager.CloseOverlay(_group);
            }
            catch (Exception ex) { Log.Error($"HUBOverflowSubOverlayScreen.Close threw: {ex.Message}"); }
            // Clearing the group makes IsStillOpen false, so later ticks and resumes do nothing.
            _group = null;
            _router.Deactivate(this);
        }

        private bool IsStillOpen()
        {
            if (_group == null) return false;
            // An exception from the overlay manager falls through to the activeInHierarchy check.
            try { if (_overlayManager != null) return _overlayManager.IsOverlayOpen(_group); }
            catch { }
            return _group != null && _group.gameObject.activeInHierarchy;
        }

        // ===== Helpers =====

        private static string DefaultLabelOrText(Selectable s) => KeyboardNavigator.DefaultLabel(s);

        private static bool IsCloseChrome(string name) =>
            name == "Close" || name == "CloseTransparent";

        private static string LocOr(string id, string fallback)
        {
            try
            {
                var mgr = LocalizationManager.Instance;
                var s = mgr?.GetString(id);
                // A localized string containing "(Missing)" is treated as absent and the English
                // fallback is used.
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("(Missing)")) return s;
            }
            catch { }
            return fallback;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            return -p.y * 10_000f + p.x;
        }
    }
}
