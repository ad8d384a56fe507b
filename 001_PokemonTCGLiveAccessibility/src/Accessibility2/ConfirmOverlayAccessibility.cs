/*
 * Makes confirmation overlays keyboard-navigable and spoken by hooking the game's overlay
 * activation with a Harmony postfix. One instance is stored in a static field and shared with the
 * static postfix; it remembers the last ConfirmOverlay and whether it has pushed itself onto the
 * screen manager. The first activation pushes it, and later activations rebuild the button list
 * and re-announce. Reset removes it once the overlay is gone or hidden; otherwise it hands key
 * handling to the GridNavigator, whose Back action cancels the overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TPCI.Localization;
using UnityEngine;

namespace Accessibility2
{
    // Accessible keyboard navigation across the buttons of a ConfirmOverlay.
    // The buttons are enumerated manually each time the overlay is activated.
    internal sealed class ConfirmOverlayAccessibility : INamedTarget
    {
        /// <summary>
        /// Set by the constructor. The static postfix reaches the live instance only through this
        /// field.
        /// </summary>
        private static ConfirmOverlayAccessibility instance;

        private readonly ScreenManager screenManager;

        private readonly GridNavigator navigator;

        private ConfirmOverlay overlay;

        private bool isActive;

        public string Name => StringTable.IQ();

        public ConfirmOverlayAccessibility(ScreenManager router)
        {
            this.screenManager = router;
            instance = this;
            // Tab is turned off for this navigator and Back is routed to CancelOverlay.
            this.navigator = new GridNavigator(this.screenManager.Speech)
            {
                AllowTab = false
            };
            this.navigator.OnBack = new Action(this.CancelOverlay);
        }

        /// <summary>
        /// Must be called once to create the instance before the hook can act. If the activation
        /// method is not found, an error is logged and no hook is installed.
        /// </summary>
        public static void Patch(Harmony harmony, ScreenManager router)
        {
            new ConfirmOverlayAccessibility(router);

            var activate = AccessTools.Method(typeof(OverlayScreenGroup), StringTable.dh(), Type.EmptyTypes);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.Iq());
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(ConfirmOverlayAccessibility), StringTable.IA())));

            FileLogger.Log(StringTable.IR());
        }

        // Only ConfirmOverlay instances are handled.
        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // Other overlay types activated through the same method are ignored.
            if (instance == null || !(__instance is ConfirmOverlay confirm))
            {
                return;
            }
            instance.overlay = confirm;
            // isActive stops the same target from being pushed twice while the overlay stays up.
            if (!instance.isActive)
            {
                instance.isActive = true;
                instance.screenManager.Push(instance);
                return;
            }
            instance.Refresh(announce: true);
        }

        public void Activate()
        {
            this.Refresh(true);
        }

        public void Focus()
        {
            this.Refresh(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            this.Refresh(true);
        }

        public string GetDescription()
        {
            // Formats the navigator index together with the combined title text.
            if (!(this.overlay == null))
            {
                return string.Format(StringTable.Ir(), this.navigator.Index, this.BuildTitle());
            }
            return StringTable.IS();
        }

        public void Reset()
        {
            // A destroyed or deactivated overlay clears isActive and the reference, so the next
            // activation pushes the target again.
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                this.isActive = false;
                this.screenManager.Remove(this);
                this.overlay = null;
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }
            this.navigator.ResetPosition();
        }

        private void CancelOverlay()
        {
            this.overlay?.Cancel();
        }

        private void Refresh(bool announce)
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                return;
            }
            // Only active, enabled buttons are collected, sorted into reading order by GetSortKey
            // and widened to Selectable for the navigator. The list is rebuilt on each refresh, so
            // buttons shown or hidden since the last one are picked up.
            List<UnityEngine.UI.Selectable> buttons = this.overlay.GetComponentsInChildren<UnityEngine.UI.Button>(false).Where(button => button.isActiveAndEnabled).OrderBy(button => GetSortKey(button.transform)).Cast<UnityEngine.UI.Selectable>().ToList();
            this.navigator.SetItems(buttons, null);
            this.navigator.AllowHorizontal = true;
            if (!announce)
            {
                return;
            }
            string title = this.BuildTitle();
            // The title interrupts, and a blank title falls back to the fixed name. The navigator
            // move is then called with announce on and interrupt off, so it comes after the title.
            this.screenManager.Speech.Speak(string.IsNullOrWhiteSpace(title) ? this.Name : title, true);
            if (buttons.Count > 0)
            {
                this.navigator.MoveHorizontal(true, false);
            }
            FileLogger.Log(string.Format(StringTable.Is(), title, buttons.Count));
        }

        /// <summary>
        /// Joins the overlay's title and body text, each read from a LocText field found by name. A
        /// missing or blank part is skipped; with neither part, the fixed name is returned.
        /// </summary>
        private string BuildTitle()
        {
            if (this.overlay == null)
            {
                return this.Name;
            }
            List<string> parts = new List<string>(2);
            string title = GetText(GetFieldValue<LocText>(this.overlay, StringTable.IT()));
            if (!string.IsNullOrWhiteSpace(title))
            {
                parts.Add(title);
            }
            string body = GetText(GetFieldValue<LocText>(this.overlay, StringTable.It()));
            if (!string.IsNullOrWhiteSpace(body))
            {
                parts.Add(body);
            }
            if (parts.Count == 0)
            {
                return this.Name;
            }
            return string.Join(StringTable.m(), parts);
        }

        /// <summary>
        /// Null or blank text returns null so BuildTitle can skip it.
        /// </summary>
        private static string GetText(LocText text)
        {
            string currentText = (text != null) ? text.CurrentText : null;
            if (!string.IsNullOrWhiteSpace(currentText))
            {
                return currentText;
            }
            return null;
        }

        /// <summary>
        /// Walks up the base types, because Type.GetField does not return private fields declared
        /// on a base class. Returns null when no class in the chain has the field or the value is
        /// not a T.
        /// </summary>
        private static T GetFieldValue<T>(object instance, string name) where T : class
        {
            Type type = instance.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance) as T;
                }
                type = type.BaseType;
            }
            return default(T);
        }

        /// <summary>
        /// Orders buttons top-to-bottom, then left-to-right. Screen y grows upward, so higher
        /// buttons get a smaller key, and the 10000 factor lets a difference in y outweigh ordinary
        /// differences in x. Example: y 100, x 50 gives -999950, which sorts before y 0, x 20
        /// giving 20.
        /// </summary>
        private static float GetSortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}
