/*
 * Narrates info popups. A Harmony postfix on an OverlayScreenGroup method, whose name comes from
 * StringTable, keeps only InfoPopup instances and records the newest one on the single static
 * narrator. On the first such popup the narrator is pushed onto the ScreenManager; later popups
 * while it is still active are read at once. Reading fills the GridNavigator with the popup's
 * visible buttons in top-to-bottom, left-to-right order and speaks its deduplicated text. Reset
 * removes the narrator once the popup is gone, and Back in the navigator deactivates the popup.
 */
using System.Collections.Generic;
using System.Linq;
using Accessibility;
using Accessibility.MessageReader;
using GameClientMode;
using HarmonyLib;
using Localization2;
using MelonLoader;
using UnityEngine;
using TPCI.Localization;

namespace Accessibility2
{
    internal sealed class InfoPopupNarrator : INamedTarget
    {
        /// <summary>
        /// The static postfix reaches the narrator only through this field; each constructor call
        /// overwrites it, so the last narrator built is the one that receives popups.
        /// </summary>
        private static InfoPopupNarrator instance;
        private readonly ScreenManager coordinator;
        private readonly GridNavigator nav;
        private InfoPopup currentPopup;
        private bool activated;

        public string Name => StringTable.hU();

        public InfoPopupNarrator(ScreenManager c)
        {
            coordinator = c;
            instance = this;
            // Tab is disabled in this navigator, and its Back action closes the popup rather than
            // leaving the screen.
            nav = new GridNavigator(coordinator.Speech) { AllowTab = false };
            nav.OnBack = DismissPopup;
        }

        public static void ApplyPatches(HarmonyLib.Harmony harmony, ScreenManager c)
        {
            // The object is kept alive only through the static instance that the constructor sets.
            _ = new InfoPopupNarrator(c);
            System.Reflection.MethodInfo activateMethod = AccessTools.Method(typeof(OverlayScreenGroup), StringTable.hZ());
            // If the method can't be found, nothing is patched, so popups are never narrated.
            if (activateMethod == null) { FileLogger.LogError(StringTable.NQ()); return; }
            harmony.Patch(
                original: activateMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(InfoPopupNarrator), StringTable.IA())));
            FileLogger.Log(StringTable.Nq());
        }

        private static void Activate_Postfix(OverlayScreenGroup __instance)
        {
            if (instance == null) return;
            // Other overlay groups are ignored.
            if (__instance is not InfoPopup popup) return;

            instance.currentPopup = popup;
            // activated stops a second push while the narrator is already on the stack; Reset
            // clears it once the popup is gone, so the next popup pushes again.
            if (!instance.activated)
            {
                instance.activated = true;
                instance.coordinator.Push(instance);
            }
            else
            {
                instance.ReadCurrentPopup(force: true);
            }
        }

        public void Activate() => ReadCurrentPopup(force: true);

        public void Focus() => ReadCurrentPopup(force: true);

        public void Enter() { }

        public void Exit() => ReadCurrentPopup(force: true);

        public string GetDescription()
        {
            if (currentPopup == null) return StringTable.Nr();
            return StringTable.NR() + GetPopupText();
        }

        public void Reset()
        {
            // The popup being destroyed or hidden ends narration and undoes the activation.
            if (currentPopup == null || currentPopup.gameObject == null || !currentPopup.gameObject.activeInHierarchy)
            {
                activated = false;
                coordinator.Remove(this);
                currentPopup = null;
                return;
            }

            // Navigation is not reset while the game window lacks focus.
            if (!Application.isFocused) return;

            nav.ResetPosition();
        }

        private void DismissPopup()
        {
            currentPopup?.Deactivate();
        }

        private void ReadCurrentPopup(bool force)
        {
            if (currentPopup == null || currentPopup.gameObject == null || !currentPopup.gameObject.activeInHierarchy)
                return;

            // Only active and enabled buttons count, ordered by PositionOf so navigation follows
            // screen layout.
            List<UnityEngine.UI.Selectable> elements = currentPopup.GetComponentsInChildren<UnityEngine.UI.Button>(false)
                .Where(static b => b.isActiveAndEnabled)
                .Cast<UnityEngine.UI.Selectable>()
                .OrderBy(static s => PositionOf(s.transform))
                .ToList();

            nav.SetItems(elements, null);
            nav.UseVerticalNavigation();
            // With force false only the navigator's list is refreshed and nothing is spoken.
            if (!force) return;

            string popupText = GetPopupText();
            // Falls back to the narrator's name when the popup has no readable text.
            coordinator.Speech.Speak(string.IsNullOrWhiteSpace(popupText) ? Name : popupText, interrupt: true);
            // The navigator is only moved when there is at least one button to land on.
            if (elements.Count > 0) nav.MoveHorizontal(false, false);
        }

        private string GetPopupText()
        {
            if (currentPopup == null) return StringTable.R();
            var seen = new HashSet<string>();
            var lines = new List<string>();

            foreach (LocText text in currentPopup.GetComponentsInChildren<LocText>(false).OrderBy(static t => PositionOf(t.transform)))
            {
                if (text == null || !text.gameObject.activeInHierarchy) continue;
                string value = text.CurrentText;
                if (string.IsNullOrWhiteSpace(value)) continue;
                value = value.Trim();
                // Identical trimmed strings are spoken once, keeping the first in position order.
                if (!seen.Add(value)) continue;
                lines.Add(value);
            }

            return string.Join(StringTable.m(), lines);
        }

        /// <summary>
        /// Sort key in which higher rows come first and x breaks ties. Example: (x 5, y 2) gives
        /// -19995 and (x 300, y 1) gives -9700, so the y 2 element sorts first; this holds while x
        /// differences stay below 10000 times the y difference.
        /// </summary>
        private static float PositionOf(Transform t)
        {
            Vector3 p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}
