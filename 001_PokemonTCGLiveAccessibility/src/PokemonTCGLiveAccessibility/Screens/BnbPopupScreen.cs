/*
 * Gives the game's Build and Battle dialogs keyboard navigation and speech. A Harmony postfix on
 * OverlayScreenGroup.Activate stores the overlay in the single static instance. It then either
 * activates the handler with the router or, if the handler is already active, rebuilds and
 * re-announces. Each Tick first checks that the overlay is still live in the hierarchy and
 * deactivates the handler if not. It then speaks any pending announcement and compares a signature
 * of the active button names to catch content swaps; otherwise it passes input to the navigator.
 * Buttons are sorted top to bottom, then left to right, and the header is built from text that
 * sits outside any Selectable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Build and Battle: the dialogs the game opens over the BnB screen carry
    /// nonfocusable text plus buttons. OverlayScreenGroup.Activate is patched and
    /// the Build and Battle overlays are driven by keyboard. One screen stays active
    /// while such an overlay is open and rebuilds when another one activates.
    /// </summary>
    internal sealed class BnbPopupScreen : IScreenHandler
    {
        /// <summary>
        /// The most recently constructed handler, which the static postfix uses to reach its state;
        /// until Install runs, the postfix returns immediately.
        /// </summary>
        private static BnbPopupScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private OverlayScreenGroup _overlay;
        private bool _active;
        private bool _announcePending;

        /// <summary>
        /// The ButtonSig value at the last rebuild; Tick compares the live signature against it to
        /// detect swapped content.
        /// </summary>
        private string _lastButtonSig = "";
        public string Name => "Build and Battle";

        public BnbPopupScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back input runs Cancel, which clicks a close-like button instead of deactivating the
            // handler directly.
            _nav.OnBack = Cancel;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new BnbPopupScreen(router);
            // Resolved by name through reflection; if it is missing, an error is logged, nothing
            // is patched, and this screen never activates.
            var activate = AccessTools.Method(typeof(OverlayScreenGroup), "Activate");
            if (activate == null)
            {
                Log.Error("BnbPopupScreen: OverlayScreenGroup.Activate not found");
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(BnbPopupScreen), nameof(Activate_Postfix))));
            Log.Info("BnbPopupScreen installed");
        }

        /// <summary>
        /// Only these four overlay types are handled; activation of any other OverlayScreenGroup is
        /// ignored.
        /// </summary>
        private static bool IsHandled(OverlayScreenGroup o) =>
            o is BuildAndBattlePurchaseOverlay || o is BuildAndBattleGenericOverlay
                || o is BuildAndBattleBoxOpeningPopup || o is BuildAndBattleDeckInspectorController;

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            if (_instance == null || !IsHandled(__instance)) return;
            _instance._overlay = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                // Already active: rebuild, re-announce.
                _instance.Rebuild();
                _instance.Announce();
            }
        }

        public void OnEnter()
        {
            Rebuild();
            _lastButtonSig = ButtonSig();
            // The announcement is deferred to the first Tick, so it is spoken only once the app
            // has focus and the overlay is confirmed live.
            _announcePending = true;
        }

        public void OnResume()
        {
            Rebuild();
            _lastButtonSig = ButtonSig();
            Announce();
        }

        public void OnExit() { }

        public void RespeakAll()
        {
            Rebuild();
            Announce();
        }

        /// <summary>
        /// Includes the button count, for example "Bnb|BuildAndBattlePurchaseOverlay|3", so the
        /// signature changes when the button count changes.
        /// </summary>
        public string StateSignature()
            => _overlay == null ? "Bnb|dead" : $"Bnb|{_overlay.GetType().Name}|{_nav.Count}";

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                // Clearing _active and _overlay means the next handled Activate goes through
                // router.Activate again, not the rebuild path.
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            // While the app is unfocused, no speech or input is processed.
            if (!Application.isFocused) return;

            if (_announcePending)
            {
                _announcePending = false;
                Announce();
                return;
            }

            // Continuation popups swap content without changing group activity.
            string sig = ButtonSig();
            if (sig != _lastButtonSig)
            {
                bool wasEmpty = _nav.Count == 0;
                _lastButtonSig = sig;
                Rebuild();
                // Only an empty-to-filled change is announced; for example, going from 0 to 2
                // buttons speaks, while a swap from 2 to 3 rebuilds silently.
                if (wasEmpty && _nav.Count > 0) Announce();
                return;
            }

            _nav.Tick();
        }

        private void Cancel()
        {
            // Takes the first button, in hierarchy order, whose object name contains close,
            // cancel, back, deny or exit; if there is none, back does nothing.
            var cancel = Buttons().FirstOrDefault(b => IsCloseName(b.gameObject.name));
            if (cancel != null && cancel.isActiveAndEnabled) cancel.onClick.Invoke();
        }

        private void Rebuild()
        {
            if (_overlay == null) return;
            var items = Buttons()
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            _nav.SetItems(new List<Selectable>(items), null);
            // Both arrow axes are enabled after every rebuild, because the navigator's items are
            // freshly set each time.
            _nav.AllowVertical = true;
            _nav.AllowHorizontal = true;
        }

        private void Announce()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            string header = HeaderText();
            // Falls back to the screen name when no header text exists; the first button is then
            // spoken after it without interrupting.
            _router.Speech.Say(string.IsNullOrWhiteSpace(header) ? Name : header, interrupt: true);
            if (_nav.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
            Log.Info($"BnB popup [{_overlay.GetType().Name}]: {header} | {_nav.Count} buttons");
        }

        private List<Button> Buttons()
        {
            if (_overlay == null) return new List<Button>();
            // Passing false excludes inactive objects, and the isActiveAndEnabled filter also
            // drops disabled Button components.
            return _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled).ToList();
        }

        private string ButtonSig()
        {
            var buttons = Buttons();
            // For example, buttons named "Buy" and "Close" give "2:Buy,Close"; the same names in a
            // different order give a different signature.
            return buttons.Count + ":" + string.Join(",", buttons.Select(b => b.gameObject.name));
        }

        private string HeaderText()
        {
            if (_overlay == null) return "";
            var seen = new HashSet<string>();
            var parts = new List<string>();
            foreach (var t in _overlay.GetComponentsInChildren<TMPro.TMP_Text>(false)
                .OrderBy(t => ReadingOrder(t.transform)))
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                // Text inside any Selectable is a control label and is left out of the header.
                if (t.GetComponentInParent<Selectable>() != null) continue;
                string s = t.text?.Trim();
                if (string.IsNullOrWhiteSpace(s)) continue;
                // Skips strings with no letters or digits; the HashSet keeps only the first copy
                // of a repeated string.
                if (!s.Any(char.IsLetterOrDigit)) continue;
                if (seen.Add(s)) parts.Add(s);
            }
            return string.Join(". ", parts);
        }

        private static bool IsCloseName(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("close") || n.Contains("cancel") || n.Contains("back")
                || n.Contains("deny") || n.Contains("exit");
        }

        private static float ReadingOrder(Transform t)
        {
            // World Y is weighted 10000 times over X and negated, so higher items come first. For
            // example, (100, 200) gives -1999900 and (50, 100) gives -999950, so the first sorts
            // earlier.
            var p = t.position;
            return (-p.y * 10000f) + p.x;
        }
    }
}
