/*
 * Makes the send/join match overlay usable by speech through a postfix on the parameterless
 * OverlayScreenGroup.Activate. Because that base method runs for every overlay group, the postfix
 * keeps only SendJoinMatchOverlayScreenGroup instances. It then follows the same push-once,
 * refresh-later cycle as the other announcers. Refresh gathers the overlay's active, enabled
 * buttons and toggles in top-to-bottom, left-to-right order and speaks the name followed by the
 * overlay's title text. Back closes the overlay, and Reset removes the target once the overlay is
 * no longer active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using TMPro;
using TPCI.UI.PlaySubGroups;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessibility for the send/join match overlay. Reads the overlay's visible
    /// name and its buttons.
    /// </summary>
    internal sealed class SendJoinMatchAnnouncer : INamedTarget
    {
        public string Name => Strings.SingleProduct_Announce;

        private static SendJoinMatchAnnouncer instance;
        private readonly ScreenManager state;
        private readonly GridNavigator menu;

        private SendJoinMatchOverlayScreenGroup activeOverlay;
        private bool patchesApplied;

        public SendJoinMatchAnnouncer(ScreenManager state)
        {
            this.state = state;
            instance = this;
            this.menu = new GridNavigator(state.Speech) { AllowTab = false };
            // The back action closes the overlay through the game's own Close, rather than only
            // leaving this target.
            menu.OnBack = CloseOverlay;
        }

        public static void Install(HarmonyLib.Harmony harmony, ScreenManager state)
        {
            new SendJoinMatchAnnouncer(state);

            // Type.EmptyTypes picks the overload that takes no parameters.
            var activateMethod = AccessTools.Method(typeof(OverlayScreenGroup), "Activate", Type.EmptyTypes);
            if (activateMethod == null)
            {
                FileLogger.LogError(Strings.A11y_SendJoinActivateMissing);
                return;
            }

            harmony.Patch(
                activateMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SendJoinMatchAnnouncer), nameof(Activate_Postfix)))
            );
            FileLogger.Log(Strings.A11y_SingleProductPatched);
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            if (instance == null) return;
            // Other overlay groups also pass through this postfix and are ignored here.
            var overlay = __instance as SendJoinMatchOverlayScreenGroup;
            if (overlay == null) return;

            instance.activeOverlay = overlay;
            if (!instance.patchesApplied)
            {
                instance.patchesApplied = true;
                instance.state.Push(instance);
                return;
            }
            instance.Refresh(announce: true);
        }

        public void Activate() => Refresh(announce: true);
        public void Focus() => Refresh(announce: true);
        public void Enter() { }
        public void Exit() => Refresh(announce: true);

        public string GetDescription()
        {
            if (activeOverlay == null)
                return Strings.Status_WindowNotRecognized;

            // The status reports the menu position plus the title info, not the item count.
            return string.Format(Strings.SingleProduct_Status, menu.Index, BuildInfoText());
        }

        public void Reset()
        {
            // Removes and clears everything once the overlay is gone or inactive, so the next
            // matching Activate pushes again.
            if (activeOverlay == null || !activeOverlay.gameObject.activeInHierarchy)
            {
                patchesApplied = false;
                state.Remove(this);
                activeOverlay = null;
                return;
            }

            if (!Application.isFocused) return;
            menu.ResetPosition();
        }

        private void CloseOverlay()
        {
            activeOverlay?.Close();
        }

        private void Refresh(bool announce)
        {
            if (activeOverlay == null || !activeOverlay.gameObject.activeInHierarchy)
                return;

            // Passing false skips inactive children. Only enabled Buttons and Toggles are kept,
            // sorted by their on-screen position.
            var selectables = activeOverlay.GetComponentsInChildren<Selectable>(false)
                .Where(s => s is Button || s is Toggle)
                .Where(s => s.isActiveAndEnabled)
                .OrderBy(InterfaceOrder)
                .ToList();

            menu.SetItems(selectables, null);
            // Set on every refresh, after the items are replaced.
            menu.AllowHorizontal = true;

            if (!announce) return;

            string snapshot = BuildInfoText();
            // The Name is always spoken first, and the snapshot is appended after the separator
            // when it is not blank.
            state.Speech.Say(string.IsNullOrWhiteSpace(snapshot) ? Name : Name + Strings.SentenceSeparator + snapshot, interrupt: true);

            if (selectables.Count > 0)
                menu.MoveHorizontal(true, false);
            FileLogger.Log(string.Format(Strings.A11y_SingleProductSnapshot, snapshot, selectables.Count));
        }

        private string BuildInfoText()
        {
            // The default info covers both a missing overlay and a blank nameText.
            if (activeOverlay == null) return Strings.SingleProduct_DefaultInfo;

            string title = GetText(Field<TMP_Text>(activeOverlay, "nameText"));
            if (string.IsNullOrWhiteSpace(title)) return Strings.SingleProduct_DefaultInfo;

            GameObject artRoot = Field<GameObject>(activeOverlay, "itemArtHolder");
            bool hasVisibleArt = artRoot != null && artRoot.activeInHierarchy;
            // The no-image suffix is added when itemArtHolder is missing or inactive; for example,
            // a title of "Friend Match" with hidden art gives the title prefix, "Friend Match",
            // then the suffix.
            return hasVisibleArt ? Strings.SingleProduct_Title + title : Strings.SingleProduct_Title + title + Strings.SingleProduct_TitleNoImageSuffix;
        }

        private static string GetText(TMP_Text text)
        {
            string value = text != null ? text.text : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static T Field<T>(object instance, string name) where T : class
        {
            // Walks up from the runtime type, because GetField on a derived type does not return
            // private fields declared in its base classes. The first match wins, and a value of
            // the wrong type gives null.
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(instance) as T;
            }

            return null;
        }

        private static float InterfaceOrder(Selectable selectable)
        {
            Vector3 position = selectable.transform.position;
            // Negating y and scaling it by 10000 sorts higher rows first, with x breaking ties
            // within a row. For example, (100, 50) gives -499900 and (20, 40) gives -399980, so
            // the upper button comes first.
            return (-position.y * 10000f) + position.x;
        }
    }
}
