using System;
using System.Collections.Generic;
using System.Reflection;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Util
{
    // Number shortcuts for the nav tabs. Pressing 1-9 picks the nth enabled tab and either clicks
    // it or announces it. Enabled tabs are numbered by on-screen reading order. A number with no
    // tab behind it falls through to the normal key. Never fires while typing in a text field.
    internal static class HubTabShortcuts
    {
        private static SpeechEngine _speech;

        public static void Install(SpeechEngine speech) => _speech = speech;

        public static void Tick()
        {
            // Nothing happens until Install has supplied a speech engine, and keys are ignored
            // while the game window is unfocused.
            if (_speech == null || !Application.isFocused) return;

            int digit = -1;
            // The top-row digit and the keypad digit count the same, and the lowest digit pressed
            // this frame wins. KeyCode.Alpha1..Alpha9 and Keypad1..Keypad9 are contiguous, so
            // adding an offset reaches the nth key.
            for (int i = 1; i <= 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + (i - 1)) || Input.GetKeyDown(KeyCode.Keypad1 + (i - 1)))
                {
                    digit = i;
                    break;
                }
            }
            if (digit < 0) return;
            // The text-field check comes after the digit scan, so the EventSystem is only queried
            // on frames where a digit was actually pressed.
            if (IsTextInputFocused()) return;

            // An exception here is logged and swallowed, so a failure in the game's hub types
            // never breaks the per-frame loop.
            try { HandleDigit(digit); }
            catch (Exception ex) { Log.Error($"HubTabShortcuts: {ex}"); }
        }

        private static void HandleDigit(int digit)
        {
            var controller = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (controller == null) return;

            // The tab list is read by field name through reflection. If the field is renamed, this
            // returns null and every digit passes through silently.
            var btns = ReadField<List<PersistentNavButtonGroup>>(controller, "persistentNavButtons");
            if (btns == null) return;

            // Enabled tabs only, in the order they are laid out on screen.
            var visible = new List<(PersistentNavButtonGroup g, Button b)>();
            foreach (var g in btns)
            {
                var b = g != null ? g.navButton : null;
                if (b != null && b.isActiveAndEnabled) visible.Add((g, b));
            }
            // Sorting by screen position makes "1" the top-left enabled tab, whatever order the
            // list holds them in.
            visible.Sort((a, b) => ReadingOrder(a.b.transform).CompareTo(ReadingOrder(b.b.transform)));

            int index = digit - 1;
            if (index >= visible.Count) return;   // no such tab right now — let the key pass through
            var (group, button) = visible[index];
            // A tab hidden behind an overlay is skipped rather than clicked through it.
            if (!KeyboardNavigator.IsRaycastReachable(button)) return;

            // Already here: say so instead of clicking — the tab's screen is shown, so clicking is
            // a no-op and silence would read as "nothing happened".
            if (group.IsOn())
            {
                _speech.Say(UiLabels.TopNavLabel(button), interrupt: true);
                return;
            }
            // A tab that can't be clicked is announced by its label instead of doing nothing.
            if (!button.IsInteractable())
            {
                _speech.Say(UiLabels.TopNavLabel(button), interrupt: true);
                return;
            }

            Log.Info($"HubTabShortcuts: {digit} → {KeyboardNavigator.ResolveBaseLabel(button)}");
            button.onClick?.Invoke();
        }

        private static bool IsTextInputFocused()
        {
            var es = EventSystem.current;
            var cur = es != null ? es.currentSelectedGameObject : null;
            return cur != null
                && (cur.GetComponent<InputField>() != null || cur.GetComponent<TMPro.TMP_InputField>() != null);
        }

        // Descending y, then x.
        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // y is weighted by 10000 so that any row difference outweighs x. Row (0,100) gives
            // -1000000 and row (500,50) gives -499500, so the higher row sorts first. This holds
            // only while x stays below 10000 units.
            return -p.y * 10000f + p.x;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // The loop walks up the base types because GetField with NonPublic does not return
            // private fields declared on a base class.
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A field that exists but holds a different type yields null, the same result as a
                // missing field.
                if (field != null) return field.GetValue(instance) as T;
            }
            return null;
        }
    }
}
