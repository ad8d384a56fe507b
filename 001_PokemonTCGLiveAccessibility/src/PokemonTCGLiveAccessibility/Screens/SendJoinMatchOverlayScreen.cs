/*
 * Speaks the battle-request overlay and moves keyboard focus over its buttons and toggles. The
 * postfix sits on the base OverlayScreenGroup.OnActivate, so it fires for every overlay and keeps
 * only the battle-request panel. The first activation hands the handler to the router, and later
 * ones rebuild and re-announce. Rebuild gathers active Buttons and Toggles in reading order, then
 * speaks the screen name with a deck line read from the panel's fields by reflection. Back closes
 * the panel, and Tick drops the handler once the panel is inactive.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.UI.PlaySubGroups;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The friend / AI battle-request overlay: the chosen deck's name with its invalid marker,
    /// plus the overlay's buttons and toggles. Announce point is its OverlayScreenGroup.OnActivate
    /// postfix; Tick drops the handler when the panel deactivates.
    /// </summary>
    internal sealed class SendJoinMatchOverlayScreen : IScreenHandler
    {
        private static SendJoinMatchOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private SendJoinMatchOverlayScreenGroup _overlay;
        private bool _active;

        public string Name => "Battle request";

        public SendJoinMatchOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back asks the panel to close; the next Tick sees it inactive and deactivates the
            // handler.
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new SendJoinMatchOverlayScreen(router);
            // EmptyTypes selects the parameterless OnActivate overload.
            MethodInfo activate = AccessTools.Method(typeof(OverlayScreenGroup), "OnActivate",
                System.Type.EmptyTypes);
            if (activate == null)
            {
                Log.Error("SendJoinMatchOverlayScreen: could not resolve OverlayScreenGroup.OnActivate");
                return;
            }
            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SendJoinMatchOverlayScreen), "Activate_Postfix")));
            Log.Info("SendJoinMatchOverlayScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // The patched method belongs to the base type, so every other overlay group is ignored
            // here.
            if (!(__instance is SendJoinMatchOverlayScreenGroup panel)) return;
            if (_instance == null) return;
            _instance._overlay = panel;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else _instance.Rebuild(announce: true);
        }

        public void OnEnter() => Rebuild(announce: true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(announce: true);

        /// <summary>
        /// Including the deck line means a deck change alters the signature even when focus does
        /// not move.
        /// </summary>
        public string StateSignature()
            => _overlay == null ? "BattleRequest|dead" : $"BattleRequest|{_nav.Index}|{DeckLine()}";

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                // Resetting _active lets the next activation go through the router again.
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        private void Close()
        {
            _overlay?.Close();
        }

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            // Only active, enabled Buttons and Toggles, in reading order.
            var actions = _overlay.GetComponentsInChildren<Selectable>(includeInactive: false)
                .Where(s => s is Button || s is Toggle)
                .Where(s => s.isActiveAndEnabled)
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            _nav.SetItems(actions);
            // Left and right keys also move focus here.
            _nav.AllowHorizontal = true;

            if (!announce) return;
            string deck = DeckLine();
            // For example "Battle request. Deck Mew, invalid"; with no deck name, just "Battle
            // request".
            _router.Speech.Say(string.IsNullOrWhiteSpace(deck) ? Name : Name + ". " + deck, interrupt: true);
            // Not interrupting lets the first item follow the header rather than cut it off.
            if (actions.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
            Log.Info($"BattleRequest overlay: {deck} | {actions.Count} items");
        }

        /// <summary>
        /// Deck portion of the request: name plus the invalid marker when it is shown,
        /// read from the panel's own fields.
        /// </summary>
        private string DeckLine()
        {
            // Unity's bool conversion is false for a destroyed panel as well as null.
            if (!_overlay) return "";
            string name = TmpOf(ReadField<TMP_Text>(_overlay, "deckNameText"));
            if (string.IsNullOrWhiteSpace(name)) return "";
            var invalid = ReadField<GameObject>(_overlay, "invalidIcon");
            // The invalid marker is added only while its icon is active in the hierarchy.
            return invalid != null && invalid.activeInHierarchy ? "Deck " + name + ", invalid" : "Deck " + name;
        }

        private static string TmpOf(TMP_Text t)
        {
            // Returns null for a missing or destroyed component and for blank text, so callers
            // test one case.
            string s = t ? t.text : null;
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>Field may sit on a parent type, so walk the hierarchy.</summary>
        private static T ReadField<T>(object instance, string name) where T : class
        {
            // GetField on a derived type does not return private fields declared on its base
            // types, so each level is searched; the nearest declaration wins, and a value not of
            // type T gives null.
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                var fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(instance) as T;
            }
            return null;
        }

        // Top-to-bottom by world position, with x as the tie-break.
        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher y sorts first: y=2, x=5 scores -19995 and y=1, x=100 scores -9900. One unit
            // of y outweighs any x difference under 10000.
            return -p.y * 10000f + p.x;
        }
    }
}
