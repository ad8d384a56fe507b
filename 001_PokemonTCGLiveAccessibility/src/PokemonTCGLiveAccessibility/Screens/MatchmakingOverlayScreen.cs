/*
 * Voices the matchmaking overlay and its Cancel button. Install creates the single handler and
 * patches the overlay's OnActivate(OverlayManager) and, if it exists, MatchCreated. Activation
 * records the overlay and either registers the handler with the router or, if already active,
 * re-announces. While active, Tick checks every frame that the recorded overlay is still in the
 * hierarchy and otherwise deactivates and forgets it. Otherwise Tick passes input to a
 * KeyboardNavigator whose list holds at most the Cancel button. The status is read by reflection
 * from two LocText fields on the overlay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TPCI.Localization;
using MatchModel_Core;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Matchmaking overlay: speaks the search status and offers its Cancel button through
    // a KeyboardNavigator.
    internal sealed class MatchmakingOverlayScreen : IScreenHandler
    {
        private static MatchmakingOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private MatchmakingOverlay _overlay;
        private bool _active;

        public string Name { get { return "Matchmaking"; } }

        public MatchmakingOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // Tab is turned off, and the navigator's back action runs Cancel.
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            _nav.OnBack = Cancel;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            _ = new MatchmakingOverlayScreen(router);

            // Only the overload taking an OverlayManager is patched; if it can't be found, nothing
            // is patched and the handler never activates.
            MethodInfo m = AccessTools.Method(typeof(MatchmakingOverlay), "OnActivate",
                new Type[] { typeof(OverlayManager) });
            if (m == null)
            {
                Log.Error("MatchmakingOverlayScreen: could not resolve MatchmakingOverlay.OnActivate(OverlayManager)");
                return;
            }
            harmony.Patch(m, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(MatchmakingOverlayScreen), "Activate_Postfix")));

            MethodInfo matched = AccessTools.Method(typeof(MatchmakingOverlay), "MatchCreated");
            // Optional: without this method there is no "opponent found" announcement.
            if (matched != null)
            {
                harmony.Patch(matched, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(MatchmakingOverlayScreen), "MatchCreated_Postfix")));
            }
            Log.Info("MatchmakingOverlayScreen installed");
        }

        // Only the tracked overlay, and only while it is still shown, announces the match.
        private static void MatchCreated_Postfix(MatchmakingOverlay __instance)
        {
            if (_instance == null || _instance._overlay != __instance) return;
            if (!__instance.gameObject.activeInHierarchy) return;
            _instance._router.Speech.Say("Opponent found, starting match", interrupt: true);
            Log.Info("Matchmaking: opponent found");
        }

        private static void Activate_Postfix(MatchmakingOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            // The first activation goes through the router. A repeat activation while already
            // active instead rebuilds and re-announces for the new overlay.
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

        public void OnEnter() { Rebuild(announce: true); }
        public void OnResume() { Rebuild(announce: true); }
        public void OnExit() { }

        public void RespeakAll() { Rebuild(announce: true); }

        public string StateSignature()
        {
            // Marks the state with no overlay recorded.
            if (_overlay == null) return "Matchmaking|dead";
            // Combines the button count and the status text, so a change in either gives a
            // different signature.
            return $"Matchmaking|{_nav.Count}|{Status()}";
        }

        public void Tick()
        {
            // Checked before the focus test, so a closed overlay is released even while the window
            // is unfocused.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        private void Cancel()
        {
            if (_overlay == null) return;
            var b = CancelButton();
            // Calls the overlay's own CancelMatchmaking rather than clicking the button, and only
            // while the button's GameObject is active.
            if (b != null && b.gameObject.activeInHierarchy)
                _overlay.CancelMatchmaking();
        }

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            var items = new List<Selectable>();
            var b = CancelButton();
            // The button must be active and enabled to be listed, so the navigator gets zero or
            // one item.
            if (b != null && b.isActiveAndEnabled) items.Add(b);
            _nav.SetItems(items);
            if (!announce) return;

            string status = Status();
            // Used when both status fields are empty.
            _router.Speech.Say(string.IsNullOrWhiteSpace(status)
                ? "Searching for opponent"
                : status, interrupt: true);
            if (items.Count > 0)
                _nav.FocusFirst(true, false);
            Log.Info($"Matchmaking overlay: {status} | {items.Count} buttons");
        }

        // Joins the format header and the search text, skipping empty ones.
        private string Status()
        {
            if (_overlay == null) return "";
            var parts = new List<string>(2);
            string format = LocOf(ReadField<LocText>(_overlay, "gameplayTypeHeader"));
            if (!string.IsNullOrWhiteSpace(format)) parts.Add(format);
            string search = LocOf(ReadField<LocText>(_overlay, "searchingText"));
            if (!string.IsNullOrWhiteSpace(search)) parts.Add(search);
            // Example: header "A" and search text "B" give "A. B"; if one is empty, only the other
            // is returned.
            return string.Join(". ", parts);
        }

        private Button CancelButton()
        {
            // The field holds a GameObject, and the Button component is taken from it.
            var go = ReadField<GameObject>(_overlay, "cancelButton");
            return go != null ? go.GetComponent<Button>() : null;
        }

        private static string LocOf(LocText t)
        {
            var s = t != null ? t.CurrentText : null;
            // Whitespace-only text counts as none, so Status skips it.
            return !string.IsNullOrWhiteSpace(s) ? s : null;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks base types so fields declared privately in a base class are found too.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
