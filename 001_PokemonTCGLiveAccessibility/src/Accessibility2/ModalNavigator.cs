/*
 * Follows the ModalElementContainer dialogs that open and close, using Harmony postfixes on the
 * container's open and close methods, and makes the newest one the screen manager's target. A
 * single static instance, created by ApplyPatches, holds the open container and a stack of the
 * containers it covered. Closing the top container falls back to the newest covered one that is
 * still active, or removes the navigator when none is left. Activate reads the container's private
 * fields by reflection, splits its selectables into a content group and an action-button group of
 * GridNavigators, and passes the title and description text to Speech.A. Reset reads the keyboard
 * on each call, switching groups on Tab and otherwise handing over to the current group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Generic accessibility for a <see cref="ModalElementContainer"/> dialog.
    ///
    /// A single patch on the container's open method makes these dialogs
    /// accessible. When the container opens, its active <see cref="Selectable"/>s
    /// are collected and handed to <see cref="GridNavigator"/>s for Tab and arrow
    /// navigation. The title text is announced first. When the dialog has a
    /// description, that description follows.
    /// </summary>
    internal sealed class ModalNavigator : INamedTarget
    {
        /// <summary>
        /// The constructor sets this field. The static postfixes reach the navigator only through
        /// it, so they do nothing until ApplyPatches has run.
        /// </summary>
        private static ModalNavigator instance;

        private readonly ScreenManager screenManager;

        private ModalElementContainer container;
        /// <summary>
        /// Containers that were current when a newer one opened, with the newest on top.
        /// </summary>
        private readonly Stack<ModalElementContainer> outerContainers = new Stack<ModalElementContainer>();

        public string Name => StringTable.ok();

        // One group holds the dialog's content and one holds its action buttons.
        // Tab switches between the groups.
        private readonly List<GridNavigator> groups = new List<GridNavigator>();
        /// <summary>
        /// Stays -1 until Activate builds at least one group; after that it indexes groups.
        /// </summary>
        private int currentGroup = -1;

        public ModalNavigator(ScreenManager handler)
        {
            screenManager = handler;
            instance = this;
        }

        public static void ApplyPatches(HarmonyLib.Harmony harmony, ScreenManager handler)
        {
            // The constructor stores itself in instance, so the new object does not need to be
            // kept here.
            new ModalNavigator(handler);

            var openMethod = AccessTools.Method(typeof(ModalElementContainer), StringTable.oL());
            // Without the open hook, nothing is patched. A missing close method only skips the
            // close patch.
            if (openMethod == null)
            {
                FileLogger.LogError(StringTable.ol());
                return;
            }

            harmony.Patch(openMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ModalNavigator), StringTable.CP())));

            var closeMethod = AccessTools.Method(typeof(ModalElementContainer), StringTable.JW());
            if (closeMethod != null)
            {
                harmony.Patch(closeMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(ModalNavigator), StringTable.oM())));
            }

            FileLogger.Log(StringTable.om());
        }

        // ---- Harmony postfixes ---------------------------------------------

        private static void Open_Postfix(ModalElementContainer __instance)
        {
            if (instance == null)
            {
                return;
            }

            // Reopening the current container does not push it again. For example, A is open and B
            // opens: the stack becomes [A] and the current container is B.
            if (instance.container != null && instance.container != __instance)
            {
                instance.outerContainers.Push(instance.container);
            }

            instance.container = __instance;
            instance.screenManager.Push(instance);
        }

        private static void Close_Postfix(ModalElementContainer __instance)
        {
            // A close of any container other than the current one is ignored here. If that covered
            // dialog is popped later, it is skipped by the activeInHierarchy check.
            if (instance == null || instance.container != __instance)
            {
                return;
            }

            // The dialog underneath takes over again, unless it was closed meanwhile.
            while (instance.outerContainers.Count > 0)
            {
                // Example: A, B and C are open, with the stack [A, B]. B closes and then C closes.
                // B is popped and skipped as inactive, then A is popped and activated.
                instance.container = instance.outerContainers.Pop();
                if (instance.container == null || !instance.container.gameObject.activeInHierarchy)
                {
                    continue;
                }

                instance.Activate();
                return;
            }

            // No active covered dialog remains, so the navigator leaves the screen manager and the
            // container is cleared.
            instance.screenManager.Remove(instance);
            instance.container = null;
        }

        // ---- Menu construction ---------------------------------------------

        /// Reads the container's private fields and builds two groups: the
        /// dialog's content and its action buttons.
        ///
        /// Back closes the dialog, but only in the first blocker state.
        public void Activate()
        {
            if (container == null)
            {
                return;
            }

            // ReadField returns null when the private field is missing or holds another type, and
            // GetCaption then yields null, so StringTable.R() is used.
            var titleText = ReadField<LocText>(container, StringTable.Bd());
            var titleSpeech = GetCaption(titleText) ?? StringTable.R();
            // This is stored before CombineSpeech reads screenManager.PausedTitle to compare it
            // with the heading.
            screenManager.SetPausedTitle(this, titleSpeech);

            var description = BuildDescription(titleText);
            var contentSpeech = CombineSpeech(titleSpeech, description);

            var close = ReadField<Button>(container, StringTable.oN());
            var actions = ReadField<List<Button>>(container, StringTable.on()) ?? new List<Button>();
            // A hash set makes excluding action buttons from the content list a constant-time
            // check.
            var actionButtons = new HashSet<Selectable>(actions.Cast<Selectable>());

            // Only active selectables are collected (false excludes inactive ones). Scrollbars,
            // the close button, the action buttons and anything under a CardUI are dropped, and
            // the rest is sorted top to bottom, then left to right.
            var content = container.GetComponentsInChildren<Selectable>(false)
                .Where(s => s is not Scrollbar)
                .Where(s => s.gameObject.activeInHierarchy)
                .Where(s => s != close)
                .Where(s => !actionButtons.Contains(s))
                // Card wrappers stay out of the Tab order.
                .Where(s => s.GetComponentInParent<CardUI>() == null)
                .OrderBy(s => GetSortKey(s.transform))
                .ToList();

            // Action buttons come from the container's list rather than the hierarchy, so null and
            // inactive entries must be filtered out here.
            var closeActions = actions.Cast<Selectable>()
                .Where(s => s != null && s.gameObject.activeInHierarchy)
                .OrderBy(s => GetSortKey(s.transform)).ToList();

            // Groups are rebuilt on every Activate, so a dialog uncovered after a close reflects
            // the buttons it shows now.
            groups.Clear();
            if (content.Count > 0)
            {
                var group = new GridNavigator(screenManager.Speech) { AllowTab = false, GroupName = null };
                group.SetItems(content, null);
                groups.Add(group);
            }

            if (closeActions.Count > 0)
            {
                var group = new GridNavigator(screenManager.Speech) { AllowTab = false, GroupName = null };
                group.SetItems(closeActions, null);
                groups.Add(group);
            }

            // The lambda reads the container field when it runs, not when it is created, so Back
            // closes whichever container is current at that moment. Back is null in every other
            // blocker state.
            var back = GetBlockerState(container) == ModalElementContainer.BlockerState.BlockerAlways
                ? (Action)(() => container.Close())
                : null;
            foreach (var g in groups)
            {
                g.OnBack = back;
            }

            // With no groups, nothing is passed to Speech.A and currentGroup keeps its old value.
            // Focus, Exit and Reset each check groups.Count before indexing.
            if (groups.Count == 0)
            {
                return;
            }

            // The first group is the content group when there is content; otherwise it is the
            // action group.
            currentGroup = 0;
            if (!string.IsNullOrWhiteSpace(contentSpeech))
            {
                screenManager.Speech.A(contentSpeech, true);
            }

            groups[currentGroup].MoveHorizontal(true, false);
        }

        public void Focus()
        {
            if (container == null || groups.Count == 0)
            {
                return;
            }

            groups[currentGroup].MoveVertical(true, true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            if (container == null || groups.Count == 0)
            {
                return;
            }

            var titleText = ReadField<LocText>(container, StringTable.Bd());
            var titleSpeech = GetCaption(titleText) ?? StringTable.R();
            var description = BuildDescription(titleText);
            var contentSpeech = CombineSpeech(titleSpeech, description);
            if (!string.IsNullOrWhiteSpace(contentSpeech))
            {
                screenManager.Speech.A(contentSpeech, true);
            }

            groups[currentGroup].MoveVertical(true, false);
        }

        public string GetDescription()
        {
            if (container == null)
            {
                return StringTable.oO();
            }

            // Reports the current group index and that group's position, or -1 when there is no
            // group.
            var groupIndex = groups.Count > 0 && currentGroup >= 0 ? groups[currentGroup].Index : -1;
            return string.Format(StringTable.oo(), currentGroup, groupIndex);
        }

        public void Reset()
        {
            if (container == null)
            {
                screenManager.Remove(this);
                return;
            }

            if (groups.Count == 0)
            {
                return;
            }

            // The dialog can linger after tabbing away; leave input alone then.
            if (!Application.isFocused)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Tab moves to the next group and Shift+Tab to the previous one.
                if (groups.Count > 1)
                {
                    var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding groups.Count keeps the sum non-negative before the modulo. With two
                    // groups, Shift+Tab from 0 gives (0 - 1 + 2) % 2 = 1.
                    currentGroup = (currentGroup + (shift ? -1 : 1) + groups.Count) % groups.Count;
                    groups[currentGroup].MoveHorizontal(true, true);
                }

                // Tab returns here even when there is only one group, so the group gets no
                // ResetPosition call on that frame.
                return;
            }

            groups[currentGroup].ResetPosition();
        }

        // ---- Modal inspection ----------------------------------------------

        private static T ReadField<T>(ModalElementContainer container, string fieldName) where T : class
        {
            // Only non-public instance fields declared on ModalElementContainer are found. A
            // missing field or a value of another type gives null.
            return typeof(ModalElementContainer).GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(container) as T;
        }

        private static ModalElementContainer.BlockerState GetBlockerState(ModalElementContainer container)
        {
            // A missing field or an unexpected value maps to BlockerNone, which leaves Back
            // disabled.
            var value = typeof(ModalElementContainer).GetField(StringTable.op(),
                BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(container);
            return value is ModalElementContainer.BlockerState state
                ? state
                : ModalElementContainer.BlockerState.BlockerNone;
        }

        private string CombineSpeech(string heading, string body)
        {
            var pausedTitle = screenManager.PausedTitle;
            // A heading equal to the paused title, after trimming and ignoring case, is dropped.
            // For example, heading "Settings" with paused title "settings " gives the body alone,
            // or the heading itself when the body is blank.
            if (string.IsNullOrWhiteSpace(heading) ||
                string.Equals(heading.Trim(), pausedTitle?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(body) ? heading : body;
            }

            return string.IsNullOrWhiteSpace(body)
                ? heading
                : heading + StringTable.m() + body;
        }

        private string BuildDescription(LocText titleText)
        {
            if (container == null)
            {
                return StringTable.R();
            }

            // Instance IDs make each text component count at most once across the three passes,
            // and the first pass that reaches it wins.
            var headingInstanceIds = new HashSet<int>();
            var textParts = new List<(float X, string Text)>();

            // The description field is taken first with descriptionText true, so its text is kept
            // even when it sits under a Selectable.
            var contentText = ReadField<LocText>(container, StringTable.oP());
            if (contentText != null)
            {
                var text = contentText.GetComponent<TMP_Text>() ??
                    contentText.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    CollectText(text, descriptionText: true, titleText, headingInstanceIds, textParts);
                }
            }

            // Every active text under the container follows; CollectText drops those inside a
            // Selectable, because descriptionText is false.
            foreach (var text in container.GetComponentsInChildren<TMP_Text>(false))
            {
                CollectText(text, descriptionText: false, titleText, headingInstanceIds, textParts);
            }

            if (container.CurrentOptions != null)
            {
                foreach (var option in container.CurrentOptions)
                {
                    // Options that carry their own Selectable are skipped. The text of the
                    // remaining options may sit under a Selectable and is still kept.
                    if (option == null || option.GetComponent<Selectable>() != null)
                    {
                        continue;
                    }

                    foreach (var text in option.GetComponentsInChildren<TMP_Text>(true))
                    {
                        CollectText(text, descriptionText: true, titleText, headingInstanceIds, textParts);
                    }
                }
            }

            // Final order comes from screen position, not collection order. OrderBy is stable, so
            // ties keep the order in which the texts were collected.
            return string.Join(StringTable.m(), textParts.OrderBy(p => p.X).Select(p => p.Text));
        }

        private static void CollectText(TMP_Text text, bool descriptionText, LocText titleText, HashSet<int> headingInstanceIds, List<(float X, string Text)> textParts)
        {
            // Add runs last in the || chain, so a text rejected for any earlier reason is not
            // marked as seen and stays available to a later pass.
            if (text == null ||
                !text.gameObject.activeInHierarchy ||
                titleText != null && text.gameObject == titleText.gameObject ||
                !descriptionText && text.GetComponentInParent<Selectable>() != null ||
                !headingInstanceIds.Add(text.GetInstanceID()))
            {
                return;
            }

            var spokenText = text.text;
            // A blank TMP text falls back to the cached string for its LocText resource ID, or to
            // StringTable.R() when the cache has none.
            if (string.IsNullOrWhiteSpace(spokenText))
            {
                var localized = text.GetComponent<LocText>();
                if (localized != null && !string.IsNullOrEmpty(localized.resourceId))
                {
                    spokenText = LocalizationCache.GetCachedString(localized.resourceId) ?? StringTable.R();
                }
            }

            if (!string.IsNullOrWhiteSpace(spokenText))
            {
                textParts.Add((GetSortKey(text.transform), spokenText.Trim()));
            }
        }

        // ---- Helpers ---------------------------------------------------------

        /// The visible caption of a component, if it has one.
        private static string GetCaption(Component component)
        {
            if (component == null)
            {
                return null;
            }

            // The component's own text comes first. GetComponentInChildren without an argument
            // skips inactive children.
            var text = component.GetComponent<TMP_Text>() ?? component.GetComponentInChildren<TMP_Text>();
            return text == null ? null : text.text;
        }

        /// Sort key: top to bottom, then left to right.
        private static float GetSortKey(Transform transform)
        {
            var position = transform.position;
            // y is weighted so that a higher item sorts first. For example, y=2, x=5 gives -19995
            // and y=1, x=100 gives -9900. The order holds while x differences stay below 10000
            // times the y difference.
            return -position.y * 10000f + position.x;
        }
    }
}
