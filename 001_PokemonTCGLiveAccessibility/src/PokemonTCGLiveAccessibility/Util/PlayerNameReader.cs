using System.Collections.Generic;
using PokemonTCGLiveAccessibility.Screens;
using PokemonTCGLiveAccessibility.Speech;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Util
{
    // N reads the local player's name and copies it to the clipboard, so it can be shared with
    // someone in another window. Only active on the screens that show the name.
    internal static class PlayerNameReader
    {
        /// <summary>
        /// Entries are matched exactly, and case-sensitively, against ScreenRouter's screen names.
        /// A screen that is renamed drops out silently.
        /// </summary>
        private static readonly HashSet<string> AllowedScreens = new HashSet<string>
        {
            "Profile", "Friends", "Add friend", "Friend options", "Battle request"
        };

        private static SpeechEngine _speech;
        private static ScreenRouter _router;

        public static void Install(SpeechEngine speech, ScreenRouter router)
        {
            _speech = speech;
            _router = router;
        }

        public static void Tick()
        {
            if (_speech == null || !Application.isFocused) return;
            if (!Input.GetKeyDown(KeyCode.N)) return;
            // N is left alone while a text field is focused, so typing the letter doesn't trigger
            // a readout.
            if (IsTextInputFocused()) return;

            // Only on the screens listed above.
            var active = _router?.Active?.Name;
            if (active == null || !AllowedScreens.Contains(active)) return;

            string name;
            // Any failure in the game's profile lookup makes the key do nothing, with no
            // announcement.
            try { name = NetworkProfile.GetPlayerName(); }
            catch { return; }
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            bool copied = false;
            try
            {
                // Clipboard first, then the announcement.
                GUIUtility.systemCopyBuffer = name;
                copied = true;
            }
            catch { }

            _speech.Say(copied ? name + ", copied to clipboard" : name, interrupt: true);
        }

        private static bool IsTextInputFocused()
        {
            var es = EventSystem.current;
            var cur = es != null ? es.currentSelectedGameObject : null;
            return cur != null
                && (cur.GetComponent<InputField>() != null || cur.GetComponent<TMPro.TMP_InputField>() != null);
        }
    }
}
