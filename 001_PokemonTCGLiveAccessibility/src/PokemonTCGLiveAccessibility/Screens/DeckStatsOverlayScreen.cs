/*
 * Gives speech and keyboard access to the deck-stats popup. A Harmony postfix on
 * DeckStatsOverlayController.OnActivate stores the controller on the single handler. On first
 * activation it registers with the router; on a later activation it rebuilds. Rebuild hands the
 * visible buttons to the KeyboardNavigator in reading order and speaks the wins, losses and win
 * rate read from the popup's private LocText fields. Tick releases the handler once the controller
 * is gone or inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using UnityEngine.UI;
using _Rainier.Scripts.UI.DeckEditor.Collection;
using TPCI.Localization;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The deck-stats popup: wins, losses and win rate. The popup is reopened, so OnActivate
    /// (reliable on the il2cpp MelonLoader build) carries the lifecycle.
    /// </summary>
    internal sealed class DeckStatsOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// The static postfix reaches instance state only through this reference and does nothing
        /// while it is null.
        /// </summary>
        private static DeckStatsOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private DeckStatsOverlayController _overlay;
        private bool _active;
        public string Name => "Deck stats";

        public DeckStatsOverlayScreen(ScreenRouter router)
        {
            _router = router; _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back deactivates the game controller; Tick then sees it inactive and tears the
            // handler down.
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new DeckStatsOverlayScreen(router);
            MethodInfo onActivate = AccessTools.Method(typeof(DeckStatsOverlayController), "OnActivate", Type.EmptyTypes);
            // If OnActivate cannot be resolved, nothing is patched and the popup stays unvoiced.
            if (onActivate == null) { Log.Error("DeckStatsOverlayScreen: could not resolve DeckStatsOverlayController.OnActivate"); return; }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckStatsOverlayScreen), nameof(Activate_Postfix))));
            Log.Info("DeckStatsOverlayScreen installed");
        }

        private static void Activate_Postfix(DeckStatsOverlayController __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            // A repeat activation while active re-reads buttons and stats instead of registering
            // twice.
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
            else _instance.Rebuild(true);
        }

        public void OnEnter() => Rebuild(true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(true);
        /// <summary>
        /// Contains focus index and stats text, so the signature changes when either does.
        /// </summary>
        public string StateSignature() => _overlay == null ? "DeckStats|dead" : $"DeckStats|{_nav.Index}|{Stats()}";

        public void Tick()
        {
            // Clearing _active allows the next OnActivate to register again.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) { _active = false; _router.Deactivate(this); _overlay = null; return; }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        private void Close() => _overlay?.Deactivate();

        private void Rebuild(bool announce)
        {
            // Also skips work when Rebuild runs after the popup has closed but before Tick has
            // torn the handler down.
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            List<Selectable> items = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled).OrderBy(b => ReadingOrder(b.transform))
                .Cast<Selectable>().ToList();
            _nav.SetItems(items);
            _nav.AllowHorizontal = true;
            if (!announce) return;
            // Stats always returns at least Name, so no blank-text fallback is needed before
            // speaking.
            _router.Speech.Say(Stats(), interrupt: true);
            if (items.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
        }

        // The three numbers are the whole reason for the popup - announce them, not a bare "Deck stats".
        private string Stats()
        {
            if (_overlay == null) return Name;
            string wins = LocOf(ReadField<LocText>(_overlay, "winsLabel"));
            string losses = LocOf(ReadField<LocText>(_overlay, "lossesLabel"));
            string rate = LocOf(ReadField<LocText>(_overlay, "winLossRatioLabel"));
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(wins)) parts.Add(wins + " wins");
            if (!string.IsNullOrWhiteSpace(losses)) parts.Add(losses + " losses");
            if (!string.IsNullOrWhiteSpace(rate)) parts.Add("win rate " + rate);
            // Example: labels "12", "5" and "71%" give "Deck stats. 12 wins, 5 losses, win rate
            // 71%"; any blank label is omitted, and with all three blank only Name remains.
            return parts.Count == 0 ? Name : Name + ". " + string.Join(", ", parts);
        }

        /// <summary>
        /// A null label or whitespace-only text becomes null, so Stats can skip it.
        /// </summary>
        private static string LocOf(LocText t) { string s = t != null ? t.CurrentText : null; return string.IsNullOrWhiteSpace(s) ? null : s; }

        private static T ReadField<T>(object inst, string name) where T : class
        {
            // Searches base types too, because private fields declared on a base class are not
            // returned by GetField on the derived type.
            for (Type t = inst.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(inst) as T;
            }
            return null;
        }

        /// <summary>
        /// Higher y first, then smaller x; a y gap of one unit outweighs an x gap of up to 10000.
        /// </summary>
        private static float ReadingOrder(Transform t) { Vector3 p = t.position; return -p.y * 10000f + p.x; }
    }
}
