/*
 * Gives speech and keyboard access to the game's SimpleMessage dialogs. Install creates the one
 * handler and patches both OpenNewMessage overloads and Close with postfixes. Opening a dialog
 * stores it in the shared static instance and activates the handler through the router. Closing
 * deactivates the handler only when the closed dialog is the tracked one. On entry the handler
 * reads the title and body by reflection, hands the visible accept and close buttons to the
 * navigator, speaks a preamble and focuses the first button.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed class SimpleMessageScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor. The static Harmony postfixes reach the handler only through this
        /// field, so they do nothing until Install has run.
        /// </summary>
        private static SimpleMessageScreen _instance;
        public string Name => "Dialog";
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private SimpleMessage _msg;
        public SimpleMessageScreen(ScreenRouter router)
        {
            _router = router;
            _nav = new KeyboardNavigator(router.Speech);
            _instance = this;
        }
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new SimpleMessageScreen(router);
            // The type arrays must match each overload exactly. A null lookup only skips that
            // patch.
            var openSimple = AccessTools.Method(typeof(SimpleMessage), "OpenNewMessage",
                new Type[] { typeof(string), typeof(string), typeof(string), typeof(UnityAction), typeof(UnityAction), typeof(bool) });
            var openParams = AccessTools.Method(typeof(SimpleMessage), "OpenNewMessage",
                new Type[] { typeof(string), typeof(string), typeof(object[]), typeof(string), typeof(UnityAction), typeof(UnityAction), typeof(bool) });
            var close = AccessTools.Method(typeof(SimpleMessage), "Close");
            var post = new HarmonyMethod(AccessTools.Method(typeof(SimpleMessageScreen), nameof(Open_Postfix)));
            var postC = new HarmonyMethod(AccessTools.Method(typeof(SimpleMessageScreen), nameof(Close_Postfix)));
            if (openSimple != null) harmony.Patch(openSimple, postfix: post);
            if (openParams != null) harmony.Patch(openParams, postfix: post);
            if (close != null) harmony.Patch(close, postfix: postC);
            Log.Info("SimpleMessageScreen installed");
        }
        private static void Open_Postfix(SimpleMessage __instance)
        {
            if (_instance == null) return;
            _instance._msg = __instance;
            _instance._router.Activate(_instance);
        }
        private static void Close_Postfix(SimpleMessage __instance)
        {
            if (_instance == null) return;
            // Closes of any other SimpleMessage are ignored, so they cannot tear down the dialog
            // being read.
            if (_instance._msg != __instance) return;
            _instance._router.Deactivate(_instance);
            _instance._msg = null;
        }
        public void OnEnter()
        {
            if (_msg == null) return;
            var (title, body, _) = ReadTexts(_msg);
            _router.SetCurrentTitle(this, title);
            var list = new List<Selectable>();
            var accept = ReadField<Button>(_msg, "acceptButton");
            var close = ReadField<Button>(_msg, "closeButton");
            // Only buttons active in the hierarchy are listed, accept before close. If both are
            // hidden, the navigator gets an empty list.
            if (accept != null && accept.gameObject.activeInHierarchy) list.Add(accept);
            if (close != null && close.gameObject.activeInHierarchy) list.Add(close);
            _nav.SetItems(list);
            // Back clicks the close button only while it is visible. Otherwise OnBack is cleared,
            // so a stale handler from an earlier dialog is not kept.
            _nav.OnBack = (close != null && close.gameObject.activeInHierarchy) ? (Action)(() => close.onClick?.Invoke()) : null;
            var preamble = BuildPreamble(title, body, _router.PausedTitle);
            if (!string.IsNullOrWhiteSpace(preamble))
                _router.Speech.Say(preamble, interrupt: true);
            _nav.FocusFirst(true, false);
        }

        // Drop the title if it is absent, or just mirrors the parent message we came from.
        private static string BuildPreamble(string title, string body, string parentTitle)
        {
            bool mirrorsParent = string.Equals(title?.Trim(), parentTitle?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(title) || mirrorsParent)
                return string.IsNullOrWhiteSpace(body) ? title : body;
            // Example: title "Error", body "Connection lost" and parent "Menu" give "Error.
            // Connection lost". If the parent were "error ", only the body is returned. A blank
            // body returns the title as is, which may be null.
            return string.IsNullOrWhiteSpace(body) ? title : title + ". " + body;
        }
        public void OnResume()
        {
            if (_msg == null) return;
            _nav.RefocusCurrent(true, true);
        }
        public void RespeakAll()
        {
            if (_msg == null) return;
            var (title, body, _) = ReadTexts(_msg);
            var preamble = BuildPreamble(title, body, _router.PausedTitle);
            if (!string.IsNullOrWhiteSpace(preamble))
                _router.Speech.Say(preamble, interrupt: true);
            _nav.RefocusCurrent(true, false);
        }
        public string StateSignature()
        {
            // A fixed signature while no dialog is tracked.
            if (_msg == null) return "Dialog|dead";
            var (title, body, _) = ReadTexts(_msg);
            // The navigator index is included, so moving focus changes the signature even when the
            // texts stay the same.
            return $"Dialog|{title}|{body}|{_nav.Index}";
        }
        public void OnExit() { }
        public void Tick()
        {
            // The close postfix clears _msg, so the next tick deactivates the handler if it is
            // still active.
            if (_msg == null)
            {
                _router.Deactivate(this);
                return;
            }
            _nav.Tick();
        }
        private static (string title, string body, string button) ReadTexts(SimpleMessage m)
            => (
                ReadLocText(m, "messageTitleLoc"),
                ReadLocText(m, "messageTextLoc"),
                ReadLocText(m, "buttonTextLoc"));
        /// <summary>
        /// Tries in order: the TMP_Text on the same object when it is non-blank, then the LocText's
        /// CurrentText, then its resourceId resolved through LocalizationHook. As a last resort it
        /// returns the raw TMP text, even if blank, or null.
        /// </summary>
        private static string ReadLocText(SimpleMessage m, string fieldName)
        {
            var comp = typeof(SimpleMessage).GetField(fieldName,
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(m) as Component;
            if (comp == null) return null;
            var tmp = comp.GetComponent<TMP_Text>();
            if (tmp != null && !string.IsNullOrWhiteSpace(tmp.text)) return tmp.text;
            if (comp is TPCI.Localization.LocText loc)
            {
                if (!string.IsNullOrWhiteSpace(loc.CurrentText))
                    return loc.CurrentText;
                if (!string.IsNullOrEmpty(loc.resourceId))
                {
                    var resolved = LocalizationHook.Get(loc.resourceId);
                    if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
                }
            }
            return tmp != null ? tmp.text : null;
        }
        /// <summary>
        /// Returns null when the field is missing, holds null or is not of type T.
        /// </summary>
        private static T ReadField<T>(SimpleMessage m, string fieldName) where T : class
            => typeof(SimpleMessage).GetField(fieldName,
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(m) as T;
    }
}
