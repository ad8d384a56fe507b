using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using TPCI.Localization;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The game's in-app confirm dialog (ConfirmOverlay): a title, a message and its buttons. Hooked on
    // OverlayScreenGroup.OnActivate; speaks the title and message, lists the visible buttons in reading order, and
    // Back cancels the dialog.
    internal sealed class ConfirmOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Only one instance is kept; the static Harmony postfix reaches it through this field.
        /// </summary>
        private static ConfirmOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private ConfirmOverlay _overlay;
        private bool _active;

        public string Name => "Confirm";

        public ConfirmOverlayScreen(ScreenRouter router) {
            _router = router;
            _instance = this;
            // Tab is off because the dialog is a single group; Back cancels the dialog.
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Cancel;
        }

        public static void Install(Harmony harmony, ScreenRouter router) {
            new ConfirmOverlayScreen(router);
            // The hook is on the base OverlayScreenGroup, so every overlay activation passes
            // through it and is filtered to ConfirmOverlay.
            var onActivate = AccessTools.Method(typeof(OverlayScreenGroup), "OnActivate", Type.EmptyTypes);
            if (onActivate == null) { Log.Error("ConfirmOverlayScreen: could not resolve OverlayScreenGroup.OnActivate"); return; }
            // If the method cannot be resolved, nothing is patched and this handler never
            // activates.
            harmony.Patch(onActivate, postfix: new HarmonyMethod(typeof(ConfirmOverlayScreen), nameof(Activate_Postfix)));
            Log.Info("ConfirmOverlayScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance) {
            if (_instance == null) return;
            var confirm = __instance as ConfirmOverlay;
            if (confirm == null) return;
            _instance._overlay = confirm;

            // A second confirm opened while one is active replaces the overlay and rebuilds in
            // place instead of re-registering with the router.
            if (!_instance._active) {
                _instance._active = true;
                _instance._router.Activate(_instance);
            } else {
                _instance.Rebuild(true);
            }
        }

        public void OnEnter() => Rebuild(true);
        public void OnResume() => Rebuild(true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(true);
        /// <summary>
        /// Includes the focused index and message text, so a new message or a moved focus changes
        /// the signature.
        /// </summary>
        public string StateSignature() => _overlay == null ? "Confirm|dead"
            : "Confirm|" + _nav.Index + "|" + Message();

        public void Tick() {
            // Deactivates as soon as the overlay is gone or hidden, and resets _active so the next
            // dialog goes through Activate again.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) { _active = false; _router.Deactivate(this); _overlay = null; return; }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        private void Cancel() { _overlay?.Cancel(); }

        private void Rebuild(bool announce) {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;

            // Speak the title + message (e.g. "Would you like to challenge this User?") rather than a generic "Dialog".
            string message = Message();

            // Visible, interactable buttons in the overlay, in reading order
            var ordered = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .OrderBy(b => ReadingOrder(b.transform))
                .Cast<Selectable>()
                .ToList();

            _nav.SetItems(ordered);
            _nav.AllowHorizontal = true;

            // With announce false, only the buttons are refreshed.
            if (!announce) return;
            _router.Speech.Say(string.IsNullOrWhiteSpace(message) ? Name : message, true);
            // The message interrupts; the first button is queued after it.
            if (ordered.Count > 0) _nav.FocusFirst(true, false);
            Log.Info("ConfirmOverlay: " + message + " | " + ordered.Count + " buttons");
        }

        private static string LocOf(LocText t) {
            string s = t != null ? t.CurrentText : null;
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        // Reads the overlay's own title/message (LocText.CurrentText, e.g. "Would you like to challenge this User?").
        // Falls back to the generic name when empty.
        string Message() {
            // Parts are joined as "title. message". If both are empty, "Confirm" is used.
            if (_overlay == null) return Name;
            var parts = new List<string>(2);
            string title = LocOf(ReadField<LocText>(_overlay, "titleLocText"));
            if (!string.IsNullOrWhiteSpace(title)) parts.Add(title);
            string message = LocOf(ReadField<LocText>(_overlay, "messageLocText"));
            if (!string.IsNullOrWhiteSpace(message)) parts.Add(message);
            return parts.Count > 0 ? string.Join(". ", parts) : Name;
        }

        /// <summary>
        /// Walks base types because the text fields may be declared on a parent class.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class {
            // Walks up the type chain until the field is found.
            for (var t = instance.GetType(); t != null; t = t.BaseType) {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        // On-screen reading order: top to bottom, left to right
        private static float ReadingOrder(Transform t) {
            // World position scaled so any vertical difference outweighs horizontal. Items 1 unit
            // higher sort before any x within 10000.
            Vector3 p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}
