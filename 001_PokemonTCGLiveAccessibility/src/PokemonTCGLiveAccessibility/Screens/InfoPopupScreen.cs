/*
 * Hooks every OverlayScreenGroup activation with a Harmony postfix and, when the activated group
 * is an InfoPopup, registers the one shared handler with the ScreenRouter. On entry, resume or
 * respeak, Rebuild gives the KeyboardNavigator the popup's active buttons in reading order and
 * speaks all visible LocText strings as one sentence. Tick runs each frame: when the popup is gone
 * or hidden it leaves the router and drops the popup, otherwise it lets the navigator read keys
 * while the window has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TPCI.Localization;
using TPCI.Rainier.Menus;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The Information popup: speaks its visible texts and lets the keyboard walk its buttons.
    internal sealed class InfoPopupScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static postfix can reach the handler; a later construction
        /// replaces it.
        /// </summary>
        private static InfoPopupScreen _instance;

        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private InfoPopup _popup;
        private bool _active;
        public string Name => "Information";

        public InfoPopupScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(_router.Speech) { AllowTab = false };
            // Back closes the popup.
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The result is discarded because the constructor stores itself in _instance, which is
            // all the postfix needs.
            new InfoPopupScreen(router);
            var activate = AccessTools.Method(typeof(OverlayScreenGroup), "Activate");
            // When the method can't be resolved nothing is patched, so the popup is never picked
            // up, though the instance exists.
            if (activate == null)
            {
                Log.Error("InfoPopupScreen: OverlayScreenGroup.Activate not found");
                return;
            }

            harmony.Patch(activate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(InfoPopupScreen), nameof(Activate_Postfix))));
            Log.Info("InfoPopupScreen installed");
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // Activate runs for every overlay type; only InfoPopup instances are handled here.
            if (_instance == null || !(__instance is InfoPopup popup))
            {
                return;
            }

            _instance._popup = popup;
            // _active keeps the router from being activated twice; a repeat activation only
            // refreshes the list and speech.
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                // Activated again while already open: rebuild and respeak.
                _instance.Rebuild(announce: true);
            }
        }

        public void OnEnter() => Rebuild(announce: true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }

        public void RespeakAll() => Rebuild(announce: true);

        public string StateSignature()
        {
            return _popup == null
                ? "Info|dead"
                : "Info|" + AllText();
        }

        public void Tick()
        {
            if (_popup == null || !_popup.gameObject.activeInHierarchy)
            {
                // Clearing _active lets the next Activate_Postfix register with the router again.
                _active = false;
                _router.Deactivate(this);
                _popup = null;
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            _nav.Tick();
        }

        private void Close()
        {
            // Only asks the popup to deactivate; the router cleanup happens in Tick once the popup
            // is no longer active in the hierarchy.
            _popup?.Deactivate();
        }

        private void Rebuild(bool announce)
        {
            if (_popup == null || !_popup.gameObject.activeInHierarchy)
            {
                return;
            }

            // The visible buttons, in reading order.
            var items = _popup.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            // GetComponentsInChildren(false) skips inactive objects, and the isActiveAndEnabled
            // filter also drops disabled Button components.
            _nav.SetItems(items);
            _nav.ForceFlatVertical();
            if (!announce)
            {
                return;
            }

            string all = AllText();
            // Falls back to the screen name "Information" when no text is visible.
            _router.Speech.Say(string.IsNullOrWhiteSpace(all) ? Name : all);
            if (items.Count > 0)
            {
                // Focus moves to the first button without announcing it, so the popup text just
                // spoken is not followed by a button label.
                _nav.FocusFirst(announce: false, interruptPrior: false);
            }
        }

        // The visible texts in reading order, with repeated strings read once.
        private string AllText()
        {
            if (_popup == null)
            {
                return "";
            }

            var seen = new HashSet<string>();
            var parts = new List<string>();
            LocText[] texts = _popup.GetComponentsInChildren<LocText>(false);
            foreach (LocText t in texts.OrderBy(t => ReadingOrder(t.transform)))
            {
                // Null, inactive and blank labels are skipped.
                if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(t.CurrentText))
                {
                    continue;
                }
                string s = t.CurrentText.Trim();
                // HashSet.Add returns false for a repeat, so a string shown twice is read only at
                // its first position; the parts are joined with ". ".
                if (seen.Add(s))
                {
                    parts.Add(s);
                }
            }

            return string.Join(". ", parts);
        }

        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher y sorts first, then lower x; scaling y by 10000 makes any y gap outweigh x.
            // For example (x 500, y 200) gives -1999500 and (x 20, y 150) gives -1499980, so the
            // higher element is read first even though it lies further right.
            return -p.y * 10000f + p.x;
        }
    }
}
