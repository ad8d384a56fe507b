/*
 * Patches the base overlay activation method and reacts only when the activated overlay is a
 * CraftAllConfirmOverlay. The first such activation pushes one navigator onto the screen manager,
 * and later ones refresh it. Refresh gathers the overlay's enabled buttons into one GridNavigator
 * in reading order and speaks a title and body read from its fields by reflection. Reset removes
 * the navigator once the overlay's object is inactive in the hierarchy, and the GridNavigator's
 * back action deactivates the overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using _Rainier.Scripts.UI.DeckEditor.Collection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    internal sealed class CraftAllConfirmNavigator : INamedTarget
    {
        private static CraftAllConfirmNavigator instance;

        private readonly ScreenManager manager;
        private readonly GridNavigator navigator;
        private CraftAllConfirmOverlay overlay;
        private bool active;

        public string Name { get { return StringTable.Iz(); } }

        public CraftAllConfirmNavigator(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
            // Tab is disabled for this single list, and the navigator's back action is routed to
            // Close.
            navigator = new GridNavigator(manager.Speech) { AllowTab = false };
            navigator.OnBack = Close;
        }

        public static void ApplyPatches(Harmony harmony, ScreenManager manager)
        {
            new CraftAllConfirmNavigator(manager);

            // Type.EmptyTypes selects the parameterless overload; the postfix therefore runs for
            // every OverlayScreenGroup activation and filters by type itself.
            MethodInfo activate = AccessTools.Method(typeof(OverlayScreenGroup), StringTable.dh(), Type.EmptyTypes, null);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.iA());
                return;
            }

            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(CraftAllConfirmNavigator), StringTable.IA(), null, null)));
            FileLogger.Log(StringTable.ia());
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            // Activations of any other overlay type return here without changing state.
            if (instance == null || !(__instance is CraftAllConfirmOverlay overlay))
            {
                return;
            }

            instance.overlay = overlay;
            if (!instance.active)
            {
                instance.active = true;
                instance.manager.Push(instance);
                return;
            }

            instance.Refresh(true);
        }

        public void Activate()
        {
            Refresh(true);
        }

        public void Focus()
        {
            Refresh(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Refresh(true);
        }

        public string GetDescription()
        {
            if (overlay != null)
            {
                return string.Format(StringTable.iB(), navigator.Index, Describe());
            }

            return StringTable.ib();
        }

        public void Reset()
        {
            // Deactivation is detected by polling activeInHierarchy rather than by a patched hide
            // method; clearing active lets the next activation push the navigator again.
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
            {
                active = false;
                manager.Remove(this);
                overlay = null;
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            navigator.ResetPosition();
        }

        /// <summary>
        /// The cast picks HUBGroupController's Deactivate, and with a null overlay the conditional
        /// call does nothing.
        /// </summary>
        private void Close()
        {
            ((HUBGroupController)overlay)?.Deactivate();
        }

        private void Refresh(bool speak)
        {
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
            {
                return;
            }

            // Buttons are collected again on every refresh, including Focus and Exit, so changes
            // in which buttons are enabled are picked up; isActiveAndEnabled drops disabled ones.
            List<Selectable> buttons = overlay.GetComponentsInChildren<Button>(false)
                .Where(delegate(Button b) { return b.isActiveAndEnabled; })
                .OrderBy(delegate(Button b) { return SortKey(b.transform); })
                .Cast<Selectable>()
                .ToList();
            navigator.SetItems(buttons, null);
            navigator.AllowHorizontal = true;
            if (!speak)
            {
                return;
            }

            string description = Describe();
            // Describe never returns blank in the shown paths, but a blank result would still fall
            // back to Name.
            manager.Speech.A(string.IsNullOrWhiteSpace(description) ? Name : description, true);
            if (buttons.Count > 0)
            {
                // Focus moves only when at least one button exists, after the description has been
                // spoken.
                navigator.MoveHorizontal(true, false);
            }
        }

        private string Describe()
        {
            if (overlay == null)
            {
                return Name;
            }

            string title = TextOrNull(GetField<TMP_Text>(overlay, StringTable.iC()));
            string body = TextOrNull(GetField<TMP_Text>(overlay, StringTable.ic()));
            List<string> parts = new List<string>(2);
            if (!string.IsNullOrWhiteSpace(title))
            {
                parts.Add(title);
            }

            if (!string.IsNullOrWhiteSpace(body))
            {
                // The body gets a fixed prefix; when neither field has text, Describe returns
                // Name.
                parts.Add(StringTable.U() + body);
            }

            if (parts.Count != 0)
            {
                return string.Join(StringTable.m(), parts);
            }

            return Name;
        }

        private static string TextOrNull(TMP_Text text)
        {
            string value = text != null ? text.text : null;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return null;
        }

        private static T GetField<T>(object target, string name) where T : class
        {
            // Base types are walked so a field declared on a parent class is found; the first
            // class that declares the name wins, and a value of another type gives null.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target) as T;
                }
            }

            return null;
        }

        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            // Same reading order as elsewhere: higher on screen first, then left to right within a
            // row.
            return -position.y * 10000f + position.x;
        }
    }
}
