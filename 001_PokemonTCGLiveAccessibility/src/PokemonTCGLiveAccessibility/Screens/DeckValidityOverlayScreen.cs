/*
 * Gives speech and keyboard access to the deck-validity drawer. A Harmony postfix on
 * DeckValidityOverlay.OnActivate stores the overlay on the single handler and registers it with
 * the router, or rebuilds it if it is already active. Rebuild chooses the buttons: the close and
 * exit buttons named in private fields, or, when neither is usable, every interactable button with
 * a distinct label. It then speaks the summary followed by each visible text line of the drawer.
 * Tick releases the handler once the overlay is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using UnityEngine.UI;
using TPCI.Localization;
using TMP_Text = TMPro.TMP_Text;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The deck-validity drawer: how many cards are legal and, more usefully, WHICH cards are illegal and why.
    /// </summary>
    internal sealed class DeckValidityOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Reached by the static postfix; while it is null, activations are ignored.
        /// </summary>
        private static DeckValidityOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private DeckValidityOverlay _overlay;
        private bool _active;
        public string Name => "Deck validation";

        public DeckValidityOverlayScreen(ScreenRouter router)
        {
            _router = router; _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back deactivates the game overlay, and teardown then happens in Tick.
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new DeckValidityOverlayScreen(router);
            MethodInfo onActivate = AccessTools.Method(typeof(DeckValidityOverlay), "OnActivate", Type.EmptyTypes);
            // Without a resolved OnActivate, nothing is patched and the handler never activates.
            if (onActivate == null) { Log.Error("DeckValidityOverlayScreen: could not resolve DeckValidityOverlay.OnActivate"); return; }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckValidityOverlayScreen), nameof(Activate_Postfix))));
            Log.Info("DeckValidityOverlayScreen installed");
        }

        private static void Activate_Postfix(DeckValidityOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            // A repeat activation on an open drawer rebuilds rather than registering twice.
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
            else _instance.Rebuild(true);
        }

        public void OnEnter() => Rebuild(true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(true);
        public string StateSignature() => _overlay == null ? "DeckValidity|dead" : $"DeckValidity|{_nav.Index}|{Message()}";

        public void Tick()
        {
            // Resetting _active lets a later OnActivate register the handler again.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) { _active = false; _router.Deactivate(this); _overlay = null; return; }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        private void Close() => _overlay?.Deactivate();

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;

            var buttons = new List<Selectable>();
            // The close control is reached through its label: the nearest Button at or above the
            // LocText named in the field.
            Button close = ReadField<LocText>(_overlay, "leftCancelCloseLocText")?.GetComponentInParent<Button>();
            Button exit = ReadField<Button>(_overlay, "exitButton");
            // Skips null, inactive and non-interactable buttons, and a button already added, so
            // close and exit are never listed twice.
            void Add(Button b) { if (b != null && b.isActiveAndEnabled && b.interactable && !buttons.Contains(b)) buttons.Add(b); }
            Add(close); Add(exit);
            // Fallback when neither named button is usable: all interactable buttons in reading
            // order, keeping only the first for each label returned by
            // KeyboardNavigator.ResolveBaseLabel.
            if (buttons.Count == 0)
            {
                var seen = new HashSet<string>();
                foreach (Button b in _overlay.GetComponentsInChildren<Button>(false).Where(b => b.isActiveAndEnabled && b.interactable).OrderBy(b => ReadingOrder(b.transform)))
                    if (seen.Add(KeyboardNavigator.ResolveBaseLabel(b))) buttons.Add(b);
            }
            _nav.SetItems(buttons);
            _nav.AllowHorizontal = true;
            if (!announce) return;
            string msg = Message();
            _router.Speech.Say(string.IsNullOrWhiteSpace(msg) ? Name : msg, interrupt: true);
            // The focused button is queued so the message just said is not cut off.
            if (buttons.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
        }

        // Summary line + every line of the validity drawer.
        private string Message()
        {
            if (_overlay == null) return Name;
            var sb = new StringBuilder();
            Append(sb, LocOf(ReadField<LocText>(_overlay, "bottomSummary")));

            // Read as Component so that any component type stored in the field can supply its
            // child texts.
            Component drawer = ReadField<Component>(_overlay, "deckValidityDrawer");
            if (drawer != null)
                foreach (TMP_Text t in drawer.GetComponentsInChildren<TMP_Text>(false))
                    Append(sb, t.text);

            // Example: a summary of "58/60" plus drawer lines A and B reads "Deck validation.
            // 58/60. A. B"; with nothing readable, only Name is spoken.
            return sb.Length == 0 ? Name : $"{Name}. {sb}";
        }

        private static void Append(StringBuilder sb, string s)
        {
            // Blank lines are dropped and the rest are trimmed, so no empty ". " segments appear.
            if (string.IsNullOrWhiteSpace(s)) return;
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(s.Trim());
        }

        private static string LocOf(LocText t) { string s = t != null ? t.CurrentText : null; return string.IsNullOrWhiteSpace(s) ? null : s; }

        private static T ReadField<T>(object inst, string name) where T : class
        {
            // Goes up the hierarchy because base-class private fields are not returned by GetField
            // on a derived type; a matching name holding another type gives null.
            for (Type t = inst.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(inst) as T;
            }
            return null;
        }

        /// <summary>
        /// Ascending key puts higher rows first, and within a row smaller x first.
        /// </summary>
        private static float ReadingOrder(Transform t) { Vector3 p = t.position; return -p.y * 10000f + p.x; }
    }
}
