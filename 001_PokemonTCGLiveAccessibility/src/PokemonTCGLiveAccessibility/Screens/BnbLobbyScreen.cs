/*
 * Gives keyboard access to the Build and Battle lobby. Poll binds the first active lobby
 * controller found while the handler is inactive, and activates the handler on the router. On
 * entry or resume, the handler rebuilds the button list, records a signature of the visible
 * buttons, and speaks the lobby name, header, match progress and countdown. Each Tick deactivates
 * once the controller is gone or inactive. When the set of button names changes, it rebuilds and
 * keeps the focus position; otherwise keys go to the KeyboardNavigator. The controller's
 * non-public fields are read by reflection, searching up the type hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using TMPro;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;
using _Rainier.Features.BuildAndBattle;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The Build and Battle lobby: its buttons in reading order, announced with the lobby header,
    /// the event's match progress and the countdown. Icon-only buttons are named from their
    /// object names.
    /// </summary>
    internal sealed class BnbLobbyScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor; Poll reaches the handler through it.
        /// </summary>
        private static BnbLobbyScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        /// <summary>
        /// The lobby bound by Poll; null after Tick sees it disappear.
        /// </summary>
        private HUBBnbLobbyRunController _controller;
        private bool _active;

        public string Name => "Build and Battle lobby";

        /// <summary>
        /// Button count plus names from the last check; Tick rebuilds only when the current value
        /// differs.
        /// </summary>
        private string _lastButtonSig = "";

        public BnbLobbyScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
        }

        public static void Install(ScreenRouter router) => new BnbLobbyScreen(router);

        public static void Poll()
        {
            var inst = _instance;
            // Polls made while the handler is active do nothing, so the bound controller is never
            // swapped mid-session.
            if (inst == null || inst._active) return;
            HUBBnbLobbyRunController ctrl = null;
            // A failing lookup is treated the same as no lobby being present.
            try { ctrl = UnityEngine.Object.FindAnyObjectByType<HUBBnbLobbyRunController>(); } catch { }
            if (ctrl == null || !ctrl.gameObject.activeInHierarchy) return;
            inst._controller = ctrl;
            inst._active = true;
            inst._router.Activate(inst);
        }

        public void OnEnter()
        {
            Rebuild();
            // Storing the signature right after the rebuild stops the first Tick from rebuilding
            // again.
            _lastButtonSig = ButtonSig();
            Announce();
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

        public string StateSignature()
        {
            if (_controller == null) return "BnbLobby|dead";
            return $"BnbLobby|{_nav.Index}|{_nav.Count}";
        }

        public void Tick()
        {
            // Clears _active and the controller so a later Poll can bind a lobby again.
            if (_controller == null || !_controller.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _controller = null;
                return;
            }
            if (!Application.isFocused) return;
            var sig = ButtonSig();
            // The visible buttons changed, either in count or in names. Rebuild and keep the index
            // within the new list: focus on the 4th of 4 buttons, then one vanishes, and focus
            // lands on index 2.
            if (sig != _lastButtonSig)
            {
                _lastButtonSig = sig;
                var keep = _nav.Index;
                Rebuild();
                _nav.FocusIndex(Mathf.Clamp(keep, 0, _nav.Count - 1), false, true);
                // This frame's keys are not passed to the navigator, because they would act on the
                // list from before the rebuild.
                return;
            }
            _nav.Tick();
        }

        private void Rebuild()
        {
            var items = LobbyButtons()
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            _nav.SetItems(items, LobbyLabel);
            _nav.ForceFlatVertical();
        }

        private void Announce()
        {
            if (_controller == null) return;

            // Name, header and the event's progress ("matches played of allowed"), then the countdown.
            var parts = new List<string> { Name };
            var header = TmpText(ReadField<TMP_Text>(_controller, "lobbyHeaderText"));
            // The plain generic header is not spoken; only a header showing something else is
            // added.
            if (!string.IsNullOrWhiteSpace(header) && header != "BUILD & BATTLE") parts.Add(header);
            var progress = ProgressText();
            if (!string.IsNullOrWhiteSpace(progress)) parts.Add(progress);
            var timer = TimerText();
            if (!string.IsNullOrWhiteSpace(timer)) parts.Add(timer);

            // Parts are joined with ". ", for example "Build and Battle lobby. 2 of 5 matches"
            // followed by any timer text.
            _router.Speech.Say(string.Join(". ", parts), interrupt: true);
            // The first button is queued after the summary without interrupting it.
            if (_nav.Count > 0) _nav.FocusFirst(true, false);
            Log.Info($"BnB lobby: {_nav.Count} buttons [{string.Join(", ", LobbyButtons().Select(b => b.gameObject.name))}]");
        }

        /// <summary>
        /// The active, interactable buttons under the lobby's root canvas (or the controller's
        /// transform root when it has no canvas).
        /// </summary>
        private List<Button> LobbyButtons()
        {
            if (_controller == null) return new List<Button>();
            var canvas = _controller.GetComponentInParent<Canvas>();
            // Searches the whole root canvas, not just the controller's subtree, so buttons placed
            // elsewhere on the same canvas are included.
            var rootCanvas = canvas != null ? canvas.rootCanvas.transform : _controller.transform.root;
            return rootCanvas.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && b.IsInteractable())
                .ToList();
        }

        private string ButtonSig()
        {
            var buttons = LobbyButtons();
            // For example, "3:A,B,C". Names follow hierarchy order, so a reorder with the same
            // names in a new order also counts as a change.
            return buttons.Count + ":" + string.Join(",", buttons.Select(b => b.gameObject.name));
        }

        private string ProgressText()
        {
            try
            {
                var mgr = ManagerSingleton<BnbDataManager>.instance;
                if (mgr == null) return null;
                // Progress is spoken only when the event allows a positive match count. A null
                // result list counts as 0 played, and 2 results of 5 allowed reads "2 of 5
                // matches".
                int allowed = mgr.eventMatchCount;
                int played = mgr.matchResults?.Count ?? 0;
                // Any exception from the data manager is swallowed, and then no progress is
                // spoken.
                return allowed > 0 ? $"{played} of {allowed} matches" : null;
            }
            catch { return null; }
        }

        /// <summary>The countdown, with its own title text where the timer has one.</summary>
        private string TimerText()
        {
            // Without a timer both parts stay null and nothing is added to the announcement.
            var timer = ReadField<Component>(_controller, "timerDisplay");
            var title = timer != null ? TmpText(ReadField<TMP_Text>(timer, "titleText")) : null;
            var value = timer != null ? TmpText(ReadField<TMP_Text>(timer, "timeLeftText")) : null;
            var combined = new[] { title, value }.Where(s => !string.IsNullOrWhiteSpace(s));
            return combined.Any() ? string.Join(" ", combined) : null;
        }

        private static string LobbyLabel(Selectable s)
        {
            // Buttons with readable text use it; icon-only ones are named from their object name.
            foreach (var t in s.GetComponentsInChildren<TMP_Text>(false))
                if (!string.IsNullOrEmpty(t.text) && t.text.Any(char.IsLetter))
                    return KeyboardNavigator.DefaultLabel(s);
            var name = s.gameObject.name.ToLowerInvariant();
            // Checks run in order, so a name containing both "home" and "setting" is read as
            // "Home".
            if (name.Contains("home")) return "Home";
            if (name.Contains("setting")) return "Menu";
            if (name.Contains("info")) return "Information";
            return KeyboardNavigator.DefaultLabel(s);
        }

        private static string TmpText(TMP_Text t)
        {
            // Hidden or blank text counts as absent, so it is skipped by the callers.
            if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(t.text)) return null;
            return t.text.Trim();
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks up the base types because GetField does not return private fields declared on
            // a base class. The first field with this name wins; a value of another type comes
            // back as null through "as".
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
            return -p.y * 10000f + p.x;
        }
    }
}
