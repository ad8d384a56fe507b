/*
 * Speaks the professor tooltip by hooking the tooltip's activation and an OverlayScreenGroup
 * method through Harmony postfixes, and registers itself on the shared ScreenManager. The first
 * activation pushes the reader, and its Activate speaks the tooltip text. Later activations while
 * it is still active only speak the text again. The text is read by reflection from a non-public
 * tooltip field and a TextMeshPro component on or under it. Reset deactivates the tooltip on
 * certain key presses and takes the reader off the stack once the tooltip reference is gone.
 */
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using TMPro;
using UnityEngine;

namespace Accessibility2
{
    internal sealed class ProfessorTooltipReader : INamedTarget
    {
        /// <summary>
        /// Holds the most recently constructed reader. The static postfixes reach it only through
        /// this field.
        /// </summary>
        private static ProfessorTooltipReader instance;

        private readonly ScreenManager screens;

        private ProfessorTooltip tooltip;

        private bool active;

        public string Name
        {
            get { return StringTable.oW(); }
        }

        public ProfessorTooltipReader(ScreenManager screens)
        {
            this.screens = screens;
            instance = this;
        }

        public static void ApplyPatches(Harmony harmony, ScreenManager screens)
        {
            // The constructor stores itself in instance, so the result is not kept here.
            new ProfessorTooltipReader(screens);
            MethodInfo activate = AccessTools.Method(typeof(ProfessorTooltip), StringTable.ow());
            // If the activation method is missing, neither postfix is installed. The second patch
            // is skipped when its own method is missing.
            if (activate == null)
            {
                FileLogger.LogError(StringTable.oX());
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfessorTooltipReader), StringTable.IA())));
            MethodInfo deactivate = AccessTools.Method(typeof(OverlayScreenGroup), StringTable.DQ());
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfessorTooltipReader), StringTable.Dq())));
            }
            FileLogger.Log(StringTable.ox());
        }

        private static void Activate_Postfix(ProfessorTooltip __instance)
        {
            if (instance == null)
            {
                return;
            }
            instance.tooltip = __instance;
            if (!instance.active)
            {
                instance.active = true;
                instance.screens.Push(instance);
                return;
            }
            instance.SpeakTooltip();
        }

        private static void Deactivate_Postfix(OverlayScreenGroup __instance)
        {
            if (instance == null)
            {
                return;
            }
            // Ignores any overlay group other than the tracked tooltip.
            if (instance.tooltip != __instance)
            {
                return;
            }
            if (!instance.active)
            {
                return;
            }
            instance.active = false;
            instance.screens.Remove(instance);
            instance.tooltip = null;
        }

        public void Activate()
        {
            SpeakTooltip();
        }

        public void Focus()
        {
            SpeakTooltip();
        }

        /// <summary>
        /// Does nothing when ScreenManager pauses the reader or calls it just before removal.
        /// </summary>
        public void Enter()
        {
        }

        public void Exit()
        {
            SpeakTooltip();
        }

        public string GetDescription()
        {
            if (tooltip == null)
            {
                return StringTable.oY();
            }
            return StringTable.oy() + (GetTooltipText() ?? string.Empty);
        }

        /// <summary>
        /// If the tooltip reference was cleared, the reader takes itself off the stack. Keys are
        /// checked only while the application has focus. GetKeyDown reports a key only on the frame
        /// it went down, so Return, keypad Enter, Space, Escape or Backspace each trigger
        /// Deactivate once per press.
        /// </summary>
        public void Reset()
        {
            if (tooltip == null)
            {
                active = false;
                screens.Remove(this);
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                ((HUBGroupController)tooltip).Deactivate();
            }
        }

        private void SpeakTooltip()
        {
            string text = GetTooltipText();
            if (!string.IsNullOrWhiteSpace(text))
            {
                screens.Speech.Speak(text, true);
            }
        }

        private string GetTooltipText()
        {
            if (tooltip == null)
            {
                return null;
            }
            // The field name comes from StringTable and is looked up as a non-public instance
            // field on ProfessorTooltip. A missing field, or a value that is not a Component,
            // gives null.
            Component textHolder = typeof(ProfessorTooltip).GetField(StringTable.oZ(), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(tooltip) as Component;
            if (textHolder == null)
            {
                return null;
            }
            // Prefers a TMP_Text on the holder itself and falls back to the first one among its
            // children.
            TMP_Text text = textHolder.GetComponent<TMP_Text>() ?? textHolder.GetComponentInChildren<TMP_Text>();
            if (text is null)
            {
                return null;
            }
            return text.text;
        }
    }
}
