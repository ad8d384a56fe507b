using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using PokemonTCGLiveAccessibility.Speech;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Util
{
    /// <summary>
    /// Reads the hub's currency balances on a hotkey (P) from the live
    /// <see cref="CurrencyDisplay"/> components of the "mainHub" group, using the
    /// same text the screen shows.
    /// </summary>
    internal static class CurrencyReader
    {
        private static SpeechEngine _speech;
        private const string GroupName = "mainHub";

        public static void Install(SpeechEngine speech)
        {
            _speech = speech;
        }

        public static void Tick()
        {
            // The key is ignored while the game is unfocused.
            if (_speech == null || !Application.isFocused) return;
            if (!Input.GetKeyDown(KeyCode.P)) return;
            // stay out of the way while someone is typing somewhere
            if (IsTextInputFocused()) return;

            string s = ReadBalances();
            if (!string.IsNullOrWhiteSpace(s)) _speech.Say(s, interrupt: true);
        }

        private static string ReadBalances()
        {
            List<CurrencyDisplay> all;
            try { all = CurrencyDisplay.GetCurrencyDisplaysByGroup(GroupName); }
            catch { return null; }
            if (all == null || all.Count == 0) return null;

            // one display per currency type
            var pairs = new List<(float x, string value)>();
            var seen = new HashSet<SharedLogicUtils.source.DataTypes.CurrencyType>();
            foreach (CurrencyDisplay d in all)
            {
                if (d == null || !d.isActiveAndEnabled || !d.IsVisible) continue;
                // Several displays can show the same currency. Only the first active, visible one
                // of each type is read.
                if (!seen.Add(d.currencyType)) continue;   // only one copy

                string value = AmountOf(d);
                // A display with no amount text is skipped. Because its type is already marked
                // seen, a later duplicate of that type is not used in its place.
                if (string.IsNullOrWhiteSpace(value)) continue;

                // the currency word, where there is one
                string word = ShopLabels.CurrencyWord(d.currencyType);
                // The screen x position is kept only for ordering. With no currency word, the
                // amount is spoken alone.
                pairs.Add((d.transform.position.x, string.IsNullOrEmpty(word) ? value : $"{value} {word}"));
            }
            if (pairs.Count == 0) return null;

            // read left to right, as laid out on screen
            return string.Join(", ", pairs.OrderBy(p => p.x).Select(p => p.value));
        }

        /// <summary>The amount text of the display, markup removed.</summary>
        private static string AmountOf(CurrencyDisplay d)
        {
            // The amount text field is read by reflection from the display or its base types. A
            // null or missing field gives null.
            string text = ReadField<TPCI.Localization.LocText>(d, "currencyText")?.CurrentText;
            if (string.IsNullOrWhiteSpace(text)) return null;
            return StripTags(text).Trim();
        }

        /// <summary>True while a text input field is the selected UI object.</summary>
        private static bool IsTextInputFocused()
        {
            var _es = EventSystem.current;
            var sel = _es != null ? _es.currentSelectedGameObject : null;
            if (sel == null) return false;
            if (sel.GetComponent<InputField>() != null) return true;
            if (sel.GetComponent<TMPro.TMP_InputField>() != null) return true;
            return false;
        }

        /// <summary>Drop TMP markup so the number reads clean.</summary>
        private static string StripTags(string s)
        {
            // Everything between "<" and ">" is dropped. A "<" that is never closed drops the rest
            // of the string.
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // The most derived type's field of that name wins. If the value is not a T, the
                // result is null.
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
