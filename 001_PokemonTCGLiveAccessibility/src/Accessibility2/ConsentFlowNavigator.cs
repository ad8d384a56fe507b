/*
 * Learns the consent flow component through a postfix on its init method, but pushes itself only
 * when Refresh is called and the flow's canvas group blocks raycasts with a menu group open.
 * Rebuild reads the open group's selectables into one or more GridNavigators and speaks the group
 * heading. Reset removes the navigator when the canvas group stops blocking raycasts and rebuilds
 * when a different group opens. It handles Tab itself and otherwise passes the call to the current
 * GridNavigator. When the flow's two toggles and confirm button lie in the open group, each gets a
 * navigator placed after one for any other buttons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    // Consent flow: each open menu group is read by its heading and split into navigator groups that
    // Tab and Shift+Tab cycle through.
    internal sealed class ConsentFlowNavigator : INamedTarget
    {
        /// <summary>
        /// Set by the latest constructor; Init_Postfix and the static Refresh reach the navigator
        /// only through it.
        /// </summary>
        private static ConsentFlowNavigator instance;

        private readonly ScreenManager manager;
        private readonly List<GridNavigator> navigators = new List<GridNavigator>();
        /// <summary>
        /// Stays -1 until a Rebuild produces navigators, which sets it to 0; Focus, Exit and Reset
        /// index with it only while navigators is non-empty.
        /// </summary>
        private int navigatorIndex = -1;
        private ConsentFlow consentFlow;
        /// <summary>
        /// Group the navigators were built for; comparing it with FindOpenGroup detects that
        /// another page of the flow opened.
        /// </summary>
        private MenuGroup currentGroup;
        private bool active;

        public string Name { get { return StringTable.IU(); } }

        public ConsentFlowNavigator(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
        }

        public static void ApplyPatches(Harmony harmony, ScreenManager manager)
        {
            new ConsentFlowNavigator(manager);

            MethodInfo init = AccessTools.Method(typeof(ConsentFlow), StringTable.Iu(), null, null);
            if (init == null)
            {
                FileLogger.LogError(StringTable.IV());
                return;
            }

            harmony.Patch(init, postfix: new HarmonyMethod(AccessTools.Method(typeof(ConsentFlowNavigator), StringTable.Iv(), null, null)));
            FileLogger.Log(StringTable.IW());
        }

        private static void Init_Postfix(ConsentFlow __instance)
        {
            if (instance == null)
            {
                return;
            }

            // Only records the flow; pushing is left to TryActivate, which also checks visibility.
            instance.consentFlow = __instance;
        }

        public static void Refresh()
        {
            instance?.TryActivate();
        }

        private void TryActivate()
        {
            // Returns early when already active or when no flow has been seen, so repeated Refresh
            // calls push at most once.
            if (active || consentFlow == null)
            {
                return;
            }

            // blocksRaycasts on this reflected canvas group is the visibility test, both here and
            // in Reset.
            CanvasGroup canvasGroup = GetField<CanvasGroup>(consentFlow, StringTable.Iw());
            if (canvasGroup == null || !canvasGroup.blocksRaycasts)
            {
                return;
            }

            if (FindOpenGroup() == null)
            {
                return;
            }

            active = true;
            manager.Push(this);
        }

        public void Activate()
        {
            Rebuild();
        }

        public void Focus()
        {
            if (!active)
            {
                return;
            }

            // A different open group, including none, leads to Rebuild, which does nothing when no
            // group is open.
            if (FindOpenGroup() != currentGroup)
            {
                Rebuild();
                return;
            }

            if (navigators.Count > 0)
            {
                navigators[navigatorIndex].MoveVertical(true, true);
            }
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            if (!active || consentFlow == null)
            {
                return;
            }

            if (FindOpenGroup() != currentGroup)
            {
                Rebuild();
                return;
            }

            if (currentGroup != null)
            {
                string heading = ReadHeading(currentGroup.gameObject);
                if (!string.IsNullOrWhiteSpace(heading))
                {
                    manager.Speech.A(heading, true);
                }
            }

            if (navigators.Count > 0)
            {
                navigators[navigatorIndex].MoveVertical(true, true);
            }
        }

        public string GetDescription()
        {
            if (consentFlow == null)
            {
                return StringTable.IX();
            }

            // Index of the item within the current navigator, or -1 when nothing is built.
            int index = navigators.Count > 0 && navigatorIndex >= 0 ? navigators[navigatorIndex].Index : -1;
            string groupName = currentGroup != null ? currentGroup.name : StringTable.K();
            return string.Format(StringTable.Ix(), groupName, navigatorIndex, index);
        }

        public void Reset()
        {
            // active is cleared on removal so a later Refresh can push the navigator again.
            if (consentFlow == null)
            {
                active = false;
                manager.Remove(this);
                return;
            }

            CanvasGroup canvasGroup = GetField<CanvasGroup>(consentFlow, StringTable.Iw());
            if (canvasGroup == null || !canvasGroup.blocksRaycasts)
            {
                active = false;
                manager.Remove(this);
                return;
            }

            MenuGroup group = FindOpenGroup();
            // Only a non-null, different group triggers a rebuild; if no group is open the old
            // navigators are kept.
            if (group != null && group != currentGroup)
            {
                Rebuild();
                return;
            }

            if (navigators.Count == 0)
            {
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // With a single navigator, Tab is consumed without moving.
                if (navigators.Count > 1)
                {
                    bool backwards = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding navigators.Count before the modulo keeps the result non-negative:
                    // with 3 navigators at index 0, Shift+Tab gives (0 - 1 + 3) % 3 = 2.
                    navigatorIndex = (navigatorIndex + (backwards ? -1 : 1) + navigators.Count) % navigators.Count;
                    navigators[navigatorIndex].MoveHorizontal(true, true);
                }

                return;
            }

            // Tab never reaches the GridNavigators, which are built with AllowTab false, because
            // the Tab branch returns before this call.
            navigators[navigatorIndex].ResetPosition();
        }

        private MenuGroup FindOpenGroup()
        {
            if (consentFlow == null)
            {
                return null;
            }

            // Inactive objects are skipped, and if several groups report open, the first in
            // hierarchy order wins.
            foreach (MenuGroup group in consentFlow.GetComponentsInChildren<MenuGroup>(false))
            {
                if (group.IsOpen)
                {
                    return group;
                }
            }

            return null;
        }

        private void Rebuild()
        {
            if (consentFlow == null)
            {
                return;
            }

            MenuGroup group = FindOpenGroup();
            if (group == null)
            {
                return;
            }

            // currentGroup is updated before any navigator is built, so a group that yields none
            // is not rebuilt again on every Reset.
            currentGroup = group;
            List<Selectable> selectables = group.GetComponentsInChildren<Selectable>(false)
                .Where(delegate(Selectable s) { return s.gameObject.activeInHierarchy; })
                .ToList();
            navigators.Clear();

            Toggle firstToggle = GetField<Toggle>(consentFlow, StringTable.IY());
            Toggle secondToggle = GetField<Toggle>(consentFlow, StringTable.Iy());
            Button confirmButton = GetField<Button>(consentFlow, StringTable.IZ());
            // The split layout needs all three reflected fields and the first toggle inside the
            // open group; otherwise the page gets one list in reading order.
            if (firstToggle != null && secondToggle != null && confirmButton != null
                && firstToggle.GetComponentInParent<MenuGroup>() == group)
            {
                BuildConsentGroups(selectables, firstToggle, secondToggle, confirmButton);
            }
            else
            {
                BuildDefaultGroup(group, selectables);
            }

            if (navigators.Count == 0)
            {
                return;
            }

            // Heading, title and focus are set only after at least one navigator exists.
            navigatorIndex = 0;
            string heading = ReadHeading(group.gameObject);
            // The paused title is set even when the heading is empty.
            manager.SetPausedTitle(this, heading);
            if (!string.IsNullOrWhiteSpace(heading))
            {
                manager.Speech.A(heading, true);
            }

            navigators[navigatorIndex].MoveHorizontal(true, false);
        }

        // Other buttons first, then the two toggles, then the confirm button on its own.
        private void BuildConsentGroups(List<Selectable> selectables, Toggle firstToggle, Toggle secondToggle, Button confirmButton)
        {
            // Only Button selectables are kept here, so other selectables in the group, apart from
            // the two toggles passed in, get no navigator.
            List<Selectable> buttons = selectables
                .Where(delegate(Selectable s) { return s is Button && s != confirmButton; })
                .OrderBy(delegate(Selectable s) { return SortKey(s.transform); })
                .ToList();

            if (buttons.Count > 0)
            {
                GridNavigator buttonNavigator = new GridNavigator(manager.Speech) { AllowTab = false, GroupName = null };
                buttonNavigator.SetItems(buttons, null);
                navigators.Add(buttonNavigator);
            }

            GridNavigator toggleNavigator = new GridNavigator(manager.Speech) { AllowTab = false, GroupName = null };
            // secondToggle comes first in this navigator's item list, ahead of firstToggle.
            toggleNavigator.SetItems(new List<Selectable> { secondToggle, firstToggle }, null);
            navigators.Add(toggleNavigator);

            GridNavigator confirmNavigator = new GridNavigator(manager.Speech) { AllowTab = false, GroupName = null };
            confirmNavigator.SetItems(new List<Selectable> { confirmButton }, null);
            navigators.Add(confirmNavigator);
        }

        private void BuildDefaultGroup(MenuGroup group, List<Selectable> selectables)
        {
            GridNavigator navigator = new GridNavigator(manager.Speech) { AllowTab = false, GroupName = null };
            navigator.SetItems(selectables.OrderBy(delegate(Selectable s) { return SortKey(s.transform); }).ToList(), null);
            navigators.Add(navigator);
        }

        private static T GetField<T>(ConsentFlow flow, string name) where T : class
        {
            // Only non-public instance fields declared on ConsentFlow itself are searched; a
            // missing field or a value of another type yields null.
            return typeof(ConsentFlow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(flow) as T;
        }

        // Non-interactive texts, keeping only those at least 40% of the largest font size.
        private static string ReadHeading(GameObject root)
        {
            List<TMP_Text> texts = root.GetComponentsInChildren<TMP_Text>(false)
                .Where(delegate(TMP_Text t) { return !string.IsNullOrWhiteSpace(t.text); })
                .Where(delegate(TMP_Text t) { return t.GetComponentInParent<Selectable>() == null; })
                .ToList();
            if (texts.Count == 0)
            {
                return string.Empty;
            }

            // Example: texts at 50, 24 and 18 points give a cutoff of 20, so the 18-point text is
            // dropped and the rest are joined in reading order.
            float maxFontSize = texts.Max(t => t.fontSize);
            IEnumerable<string> lines = texts
                .Where(delegate(TMP_Text t) { return t.fontSize >= maxFontSize * 0.4f; })
                .OrderBy(delegate(TMP_Text t) { return SortKey(t.transform); })
                .Select(delegate(TMP_Text t) { return t.text.Trim(); });
            return string.Join(StringTable.m(), lines);
        }

        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            // The y value is negated, so higher items come first, and scaled by 10000, so x only
            // breaks ties: (0, 100) gives -1000000, which sorts before (500, 90) at -899500.
            return -position.y * 10000f + position.x;
        }
    }
}
