/*
 * Makes the HUB profile screen navigable as a set of button groups, each wrapped in a
 * GridNavigator built over the screen's live selectables. Harmony postfixes on the screen
 * controller's activate and deactivate methods push this single instance onto the ScreenManager
 * and remove it again. The INamedTarget members Activate, Focus, Enter, Exit and Reset then act on
 * the shared group list and cursor state. RefreshGroups rebuilds the groups from the scene, while
 * FtueState reports a running FTUE only its focused element is offered as one group, and Reset
 * polls the keyboard to move between groups.
 */
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using MelonLoader;
using TPCI.Avatar.Customizations;
using TPCI.Coroutines;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Adds button-group navigation for the HUB profile screen and its avatar customization panels.
    /// </summary>
    internal sealed class ProfileNavigator : INamedTarget
    {
        /// <summary>
        /// Set by the constructor so the static Harmony postfixes can reach the instance; each new
        /// ProfileNavigator replaces it.
        /// </summary>
        private static ProfileNavigator s_instance;
        /// <summary>
        /// The ScreenManager this navigator pushes itself onto and removes itself from; its Speech
        /// is handed to every GridNavigator built in AddGroup.
        /// </summary>
        private readonly ScreenManager m_parser;

        /// <summary>
        /// True between the activate postfix that pushed this navigator and its removal; it stops
        /// the postfix from pushing twice and makes OnFocusedElementChanged ignore events while
        /// inactive.
        /// </summary>
        private bool m_activated;
        /// <summary>
        /// Guards WatchFocusedElementChanges so the FocusedElementChanged handler is attached at
        /// most once, however often Activate runs.
        /// </summary>
        private bool m_speechClaimingStateSubscribed;
        /// <summary>
        /// The controller instance seen in the last activate postfix; null means the screen is
        /// gone, which Reset takes as the cue to remove this navigator.
        /// </summary>
        private HUBProfileScreenController m_screen = null;
        /// <summary>
        /// Groups in the order RefreshGroups adds them; Tab and the up and down arrows move between
        /// neighbours in this order.
        /// </summary>
        private readonly List<GridNavigator> m_groups = new List<GridNavigator>();
        /// <summary>
        /// Index into m_groups of the group receiving keys, -1 when none is chosen; Reset indexes
        /// with it whenever m_groups is non-empty.
        /// </summary>
        private int m_groupIndex = -1;
        /// <summary>
        /// Chooses MoveHorizontal for the first announcement and MoveVertical afterwards; nothing
        /// in this class sets it back to false.
        /// </summary>
        private bool m_typingModeStarted;
        /// <summary>
        /// Layout signature recorded by Enter; Focus compares it with the current one to choose
        /// between restoring the cursor and announcing afresh.
        /// </summary>
        private string m_lastGroupLayout = string.Empty;
        /// <summary>
        /// Index of the avatar button group in m_groups, or -1; GetCurrentGroupIndex starts on that
        /// group when it exists.
        /// </summary>
        private int m_focusedButtonIndex = -1;
        /// <summary>
        /// The FTUE element the single-group layout was last built for, so repeated change events
        /// for the same element are ignored.
        /// </summary>
        private Selectable m_focusedFtueSelectable;
        /// <summary>
        /// Handle of the running FtueSelectionRebuildCoroutine, cleared when it finishes or is
        /// cancelled so a finished coroutine is never stopped.
        /// </summary>
        private Coroutine m_ftueRebuildCoroutine;
        /// <summary>
        /// Item index inside the current group captured by Enter; RestoreGroupCursor reselects it
        /// if the group is still large enough.
        /// </summary>
        private int m_pendingOuterGroupIndex = -1;
        public string Name { get { return StringTable.ProfileScreenName; } }

        public ProfileNavigator(ScreenManager parser)
        {
            m_parser = parser;
            s_instance = this;
        }

        /// <summary>
        /// Creates the singleton and hooks the screen controller by reflection. A missing activate
        /// method is logged and stops patching altogether, so the deactivate hook and the
        /// initialization log are skipped; a missing deactivate method only leaves that hook out.
        /// The instance exists either way.
        /// </summary>
        public static void PatchScreen(HarmonyLib.Harmony harmony, ScreenManager parser)
        {
            new ProfileNavigator(parser);
            MethodInfo activate = AccessTools.Method(typeof(HUBProfileScreenController), StringTable.ActivateMethodName);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.MethodActivateMissing);
                return;
            }
            else
            {
                harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfileNavigator), StringTable.ActivatePostfixMethodName)));
            }

            MethodInfo deactivate = AccessTools.Method(typeof(HUBProfileScreenController), StringTable.DeactivateMethodName);
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfileNavigator), StringTable.DeactivatePostfixMethodName)));
            }

            FileLogger.Log(StringTable.ModuleInitialized);
        }

        /// <summary>
        /// The screen reference is updated on every activation, but the navigator is pushed only on
        /// the first activation after a removal, so repeated activations do not stack duplicate
        /// entries.
        /// </summary>
        private static void Activate_Postfix(HUBProfileScreenController __instance)
        {
            if (s_instance == null)
            {
                return;
            }

            s_instance.m_screen = __instance;
            if (!s_instance.m_activated)
            {
                s_instance.m_activated = true;
                s_instance.m_parser.Push(s_instance);
            }
        }

        /// <summary>
        /// Deactivation of a controller other than the one last activated, or a second
        /// deactivation, is ignored, so only the matching screen removes the navigator and clears
        /// its reference.
        /// </summary>
        private static void Deactivate_Postfix(HUBProfileScreenController __instance)
        {
            if (s_instance == null || s_instance.m_screen != __instance)
            {
                return;
            }

            if (!s_instance.m_activated)
            {
                return;
            }

            s_instance.m_activated = false;
            s_instance.m_parser.Remove(s_instance);
            s_instance.m_screen = null;
        }

        /// <summary>
        /// With an FTUE running and a usable focused element, only that element is offered.
        /// Otherwise the groups are rebuilt and the cursor starts in the avatar group if one
        /// exists; during the FTUE the spoken entry waits for the rebuild coroutine, outside it the
        /// entry is announced at once.
        /// </summary>
        public void Activate()
        {
            WatchFocusedElementChanges();
            if (FtueState.FtueIsRunning)
            {
                Selectable focusedElement = FtueState.FocusedElement;
                if (focusedElement != null && focusedElement.isActiveAndEnabled)
                {
                    BuildSingleGroupLayout();
                    return;
                }
            }
            RefreshGroups();
            if (m_groups.Count == 0)
            {
                return;
            }

            m_groupIndex = GetCurrentGroupIndex();
            m_groups[m_groupIndex].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                StartFtueRebuildCoroutine();
                return;
            }

            AnnounceNavigationEntry();
        }

        /// <summary>
        /// Rebuilds like Activate but keeps the previous group index while it is still valid. If
        /// the group counts match what Enter recorded, for example 5, 1 and 12 both times, the
        /// cursor returns to the remembered item; if any count changed, the entry is announced as
        /// new.
        /// </summary>
        public void Focus()
        {
            if (FtueState.FtueIsRunning)
            {
                Selectable focusedElement = FtueState.FocusedElement;
                if (focusedElement != null && focusedElement.isActiveAndEnabled)
                {
                    BuildSingleGroupLayout();
                    return;
                }
            }
            RefreshGroups();
            if (m_groups.Count == 0)
            {
                return;
            }

            if (m_groupIndex < 0 || m_groupIndex >= m_groups.Count)
            {
                m_groupIndex = GetCurrentGroupIndex();
            }

            m_groups[m_groupIndex].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                StartFtueRebuildCoroutine();
                return;
            }

            if (BuildGroupLayoutSignature() != m_lastGroupLayout)
            {
                AnnounceNavigationEntry();
                return;
            }

            RestoreGroupCursor();
        }

        /// <summary>
        /// Stops any pending FTUE announcement and records the layout signature and the cursor's
        /// item index so a later Focus can tell whether the layout changed; the index is -1 when no
        /// valid group is current.
        /// </summary>
        public void Enter()
        {
            CancelFtueRebuildCoroutine();
            m_lastGroupLayout = BuildGroupLayoutSignature();
            m_pendingOuterGroupIndex = m_groups.Count > 0 && m_groupIndex >= 0 && m_groupIndex < m_groups.Count ? m_groups[m_groupIndex].Index : -1;
        }

        /// <summary>
        /// Requires a valid m_groupIndex. A stored item index past the end of a shrunken group, say
        /// 7 in a group of 5, falls back to MoveVertical.
        /// </summary>
        private void RestoreGroupCursor()
        {
            GridNavigator group = m_groups[m_groupIndex];
            if (m_pendingOuterGroupIndex >= 0 && m_pendingOuterGroupIndex < group.Count)
            {
                group.SelectItemAt(m_pendingOuterGroupIndex, true, false);
            }
            else
            {
                group.MoveVertical(true, false);
            }
        }

        /// <summary>
        /// Restarts rather than stacks, so at most one rebuild coroutine runs at a time.
        /// </summary>
        private void StartFtueRebuildCoroutine()
        {
            CancelFtueRebuildCoroutine();
            m_ftueRebuildCoroutine = AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(FtueSelectionRebuildCoroutine());
        }

        private void CancelFtueRebuildCoroutine()
        {
            if (m_ftueRebuildCoroutine != null)
            {
                AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(m_ftueRebuildCoroutine);
                m_ftueRebuildCoroutine = null;
            }
        }

        /// <summary>
        /// Waits frame by frame while the FTUE runs and its manager's Animator exists but is
        /// disabled, then one extra frame. No animator, or a stopped FTUE, ends the wait at once.
        /// The announcement is skipped while the speech-claiming state is active, or if the
        /// navigator was deactivated or has no groups by then.
        /// </summary>
        private IEnumerator FtueSelectionRebuildCoroutine()
        {
            FTUEManager ftueManager = ManagerSingleton<FTUEManager>.instance;
            var animator = ftueManager != null ? ftueManager.GetComponent<Animator>() : null;
            while (FtueState.FtueIsRunning && animator != null && !animator.enabled)
            {
                yield return null;
            }
            yield return null;

            if (FtueState.FtueSpeechClaimingStateActive)
            {
                FileLogger.Log(StringTable.ProfileFtueSelectionSkipped);
                m_ftueRebuildCoroutine = null;
                yield break;
            }

            FileLogger.Log(StringTable.ProfileFtueSelectionRebuild);
            m_ftueRebuildCoroutine = null;
            if (m_activated && m_groups.Count > 0)
            {
                AnnounceNavigationEntry();
            }
        }

        /// <summary>
        /// Replaces all groups with one holding the FTUE's focused element; a Toggle turns on
        /// RadioToggleMode for it. When the element is missing or inactive, no group is left and
        /// m_groupIndex stays -1.
        /// </summary>
        private void BuildSingleGroupLayout()
        {
            CancelFtueRebuildCoroutine();
            m_groups.Clear();
            m_groupIndex = -1;

            Selectable focusedElement = FtueState.FocusedElement;
            // Stored before the validity check so OnFocusedElementChanged compares against it even
            // when no group was built.
            m_focusedFtueSelectable = focusedElement;
            if (focusedElement == null || !focusedElement.isActiveAndEnabled)
            {
                return;
            }

            List<Selectable> selectables = new List<Selectable> { focusedElement };
            AddGroup(selectables);
            m_groupIndex = 0;
            m_groups[0].RadioToggleMode = focusedElement is Toggle;
            m_groups[0].MoveHorizontal(true, true);
        }

        private void WatchFocusedElementChanges()
        {
            if (m_speechClaimingStateSubscribed)
            {
                return;
            }

            FtueState.FocusedElementChanged += OnFocusedElementChanged;
            m_speechClaimingStateSubscribed = true;
        }

        /// <summary>
        /// During the FTUE the single group follows each new element. Once the FTUE has stopped,
        /// the normal groups are rebuilt only if the single-element layout was in use or no groups
        /// exist, so an ordinary focus change leaves navigation alone.
        /// </summary>
        private void OnFocusedElementChanged()
        {
            if (!m_activated)
            {
                return;
            }

            if (m_screen == null)
            {
                return;
            }

            if (FtueState.FocusedElement == m_focusedFtueSelectable)
            {
                return;
            }

            if (FtueState.FtueIsRunning)
            {
                BuildSingleGroupLayout();
            }
            else if (m_focusedFtueSelectable != null || m_groups.Count == 0)
            {
                // The FTUE has ended: the single-element layout is replaced by the normal groups.
                m_focusedFtueSelectable = null;
                RefreshGroups();
                if (m_groups.Count > 0)
                {
                    m_groupIndex = GetCurrentGroupIndex();
                    m_groups[m_groupIndex].MoveHorizontal(true, true);
                }
            }
        }

        public void Exit()
        {
            if (m_groups.Count == 0)
            {
                return;
            }

            AnnounceNavigationEntry();
        }

        /// <summary>
        /// Returns the group index, the current item index (-1 without a group) and the layout
        /// signature.
        /// </summary>
        public string GetDescription()
        {
            if (m_screen == null)
            {
                return StringTable.ProfileScreenUnavailable;
            }

            int outerIndex = m_groups.Count > 0 && m_groupIndex >= 0 ? m_groups[m_groupIndex].Index : -1;
            return string.Format(StringTable.ProfileScreenState, m_groupIndex, outerIndex, BuildGroupLayoutSignature());
        }

        /// <summary>
        /// Reads key presses with Input.GetKeyDown, so it acts only on the frame a key goes down
        /// and only while the application has focus. A vanished screen removes the navigator
        /// instead. Keys not consumed here fall through to the current group's ResetPosition.
        /// </summary>
        public void Reset()
        {
            if (m_screen == null)
            {
                m_activated = false;
                m_parser.Remove(this);
                return;
            }

            if (m_groups.Count == 0)
            {
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                if (m_groups.Count > 1)
                {
                    bool backward = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Wraps both ways: with 4 groups, Shift+Tab from 0 gives (0 - 1 + 4) % 4 = 3
                    // and Tab from 3 gives (3 + 1 + 4) % 4 = 0. Adding the count keeps the
                    // dividend non-negative, since C# % keeps the sign of a negative dividend.
                    m_groupIndex = (m_groupIndex + (backward ? -1 : 1) + m_groups.Count) % m_groups.Count;
                    m_groups[m_groupIndex].MoveHorizontal(true, true);
                }
                return;
            }

            GridNavigator group = m_groups[m_groupIndex];
            // Up from the top row of any group but the first moves to the previous group, carrying
            // the current column over; the first group's top row is left to the group itself.
            if (Input.GetKeyDown(KeyCode.UpArrow) && m_groupIndex > 0 && group.IsAtTopRow)
            {
                int preferredColumn = group.CurrentColumn;
                m_groupIndex--;
                m_groups[m_groupIndex].MoveToColumn(preferredColumn, true, true);
                return;
            }

            // Down from the bottom row of any group but the last moves to the next group, passing
            // the current column along.
            if (Input.GetKeyDown(KeyCode.DownArrow) && m_groupIndex < m_groups.Count - 1 && group.IsAtBottomRow)
            {
                int preferredColumn = group.CurrentColumn;
                m_groupIndex++;
                m_groups[m_groupIndex].MoveToRow(preferredColumn, true, true);
                return;
            }

            group.ResetPosition();
        }

        private void AnnounceNavigationEntry()
        {
            if (m_groups.Count == 0)
            {
                return;
            }

            if (!m_typingModeStarted)
            {
                m_groups[m_groupIndex].MoveHorizontal(true, true);
                m_typingModeStarted = true;
            }
            else
            {
                m_groups[m_groupIndex].MoveVertical(true, true);
            }
        }

        /// <summary>
        /// Only item counts are joined, e.g. groups of 5, 1 and 12 give 5, 1 and 12 joined by the
        /// separator, so two layouts with equal counts but different buttons compare equal.
        /// </summary>
        private string BuildGroupLayoutSignature()
        {
            return string.Join(StringTable.ProfileGroupSeparator, m_groups.Select<GridNavigator, int>(group => group.Count));
        }

        /// <summary>
        /// Rebuilds every group from the live scene in a fixed order: top navigation buttons, the
        /// back button, the avatar grid buttons, then the remaining active Buttons and Toggles. The
        /// claimed set collects selectables already placed or belonging to avatar grids so the last
        /// group does not repeat them. Without a screen the list stays empty.
        /// </summary>
        private void RefreshGroups()
        {
            HashSet<Selectable> claimed = new HashSet<Selectable>();
            m_groups.Clear();
            m_focusedButtonIndex = -1;
            if (m_screen == null)
            {
                return;
            }

            // FindAnyObjectByType searches the whole scene, so the top navigation may lie outside
            // the profile screen's hierarchy.
            HUBTopController_L topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                // The logged count is -1 when the field is missing or does not hold a list of nav
                // button groups.
                var navButtonGroups = Get<List<PersistentNavButtonGroup>>(topController, StringTable.NavButtonGroupsField);
                FileLogger.Log(string.Format(StringTable.ProfileTopNavGroupsFound, topController.allow, navButtonGroups?.Count ?? -1));

                if (navButtonGroups != null)
                {
                    foreach (var group in navButtonGroups)
                    {
                        var groupButton = group != null ? Get<Button>(group, StringTable.ButtonField) : null;
                        FileLogger.Log(string.Format(
                            StringTable.ProfileTopNavGroupDetail,
                            group != null ? group.gameObject.name : StringTable.ProfileMissingValue,
                            group?.gameObject.activeInHierarchy,
                            groupButton != null ? groupButton.gameObject.name : StringTable.ProfileMissingValue,
                            groupButton?.gameObject.activeInHierarchy,
                            groupButton?.isActiveAndEnabled,
                            groupButton?.IsInteractable()));
                    }

                    // Keeps only buttons that are active, enabled and interactable, ordered top to
                    // bottom and left to right by GetPositionSortKey.
                    var topNavButtons = navButtonGroups
                        .Where(group => group != null)
                        .Select(group => Get<Button>(group, StringTable.ButtonField))
                        .Where(button => button != null && button.isActiveAndEnabled && button.IsInteractable())
                        .OrderBy(button => GetPositionSortKey(button.transform))
                        .Cast<Selectable>()
                        .ToList();

                    if (topNavButtons.Count > 0)
                    {
                        AddGroup(topNavButtons, SelectableLabelResolver.GetNavGroupLabel);
                    }
                }
            }
            // The back button forms its own one-item group and is claimed so the last group does
            // not repeat it.
            var profileScreenButton = Get<Button>(m_screen, StringTable.BackButtonField);
            if (profileScreenButton != null && profileScreenButton.gameObject.activeInHierarchy)
            {
                claimed.Add(profileScreenButton);
                AddGroup(new List<Selectable> { profileScreenButton });
            }

            var grids = m_screen.GetComponentsInChildren<AvatarCustomizationGridItem>(false);
            List<Selectable> avatarButtons = new List<Selectable>();
            // For each active avatar grid item, Buttons on the item itself go into the avatar
            // group, while every selectable on it, under it and on its parents up to the screen is
            // claimed, keeping those out of the last group.
            foreach (AvatarCustomizationGridItem grid in grids)
            {
                foreach (Selectable selectable in grid.GetComponents<Selectable>())
                {
                    if (selectable != null && selectable.gameObject.activeInHierarchy)
                    {
                        claimed.Add(selectable);
                        if (selectable is Button)
                        {
                            avatarButtons.Add(selectable);
                        }
                    }
                }

                foreach (Selectable selectable in grid.GetComponentsInChildren<Selectable>(false))
                {
                    if (selectable != null)
                    {
                        claimed.Add(selectable);
                    }
                }

                for (Transform p = grid.transform.parent; p != null && p != m_screen.transform; p = p.parent)
                {
                    foreach (Selectable selectable in p.GetComponents<Selectable>())
                    {
                        if (selectable != null)
                        {
                            claimed.Add(selectable);
                        }
                    }
                }
            }
            if (avatarButtons.Count > 0)
            {
                List<Selectable> orderedAvatarButtons = avatarButtons.OrderBy(button => GetPositionSortKey(button.transform)).ToList();
                AddGroup(orderedAvatarButtons);
                // Remembered so GetCurrentGroupIndex starts on this group.
                m_focusedButtonIndex = m_groups.Count - 1;
                string avatarTitle = LocalizationManager.Instance?.GetString(StringTable.AvatarSectionLocalizationKey);
                // The localized title is applied only when it is non-blank and lacks the
                // missing-translation placeholder; otherwise GroupName is left as GridNavigator
                // set it.
                if (!string.IsNullOrWhiteSpace(avatarTitle) && !avatarTitle.Contains(StringTable.LocalizationMissingPlaceholder))
                {
                    m_groups[m_focusedButtonIndex].GroupName = avatarTitle;
                }
            }

            // Selectables under the profile background animator, the avatar group objects and the
            // friends controller are kept out of the last group; each exclusion applies only when
            // its field resolved.
            var profileController = Get<HUBProfileController>(m_screen, StringTable.ProfileControllerField);
            var friendsController = Get<FriendsHUBScreenController>(m_screen, StringTable.FriendsControllerField);
            Transform profileBackground = null;
            Transform profilePopup = null;
            if (profileController != null)
            {
                var animator = Get<Animator>(profileController, StringTable.BackgroundField);
                if (animator != null)
                {
                    profileBackground = animator.transform;
                }

                var groupObjects = Get<AvatarGroupObjectsController>(profileController, StringTable.GroupObjectsField);
                if (groupObjects != null)
                {
                    profilePopup = groupObjects.transform;
                }
            }

            Transform friendsBackground = friendsController != null ? friendsController.transform : null;
            var others = m_screen.GetComponentsInChildren<Selectable>(false)
                .Where(selectable =>
                    !claimed.Contains(selectable) &&
                    (selectable is Button || selectable is Toggle) &&
                    selectable.isActiveAndEnabled &&
                    (profileBackground == null || !selectable.transform.IsChildOf(profileBackground)) &&
                    (profilePopup == null || !selectable.transform.IsChildOf(profilePopup)) &&
                    (friendsBackground == null || !selectable.transform.IsChildOf(friendsBackground)))
                .OrderBy(selectable => GetPositionSortKey(selectable.transform))
                .ToList();

            if (others.Count > 0)
            {
                AddGroup(others);
            }
        }

        /// <summary>
        /// Tab inside the group is turned off because Reset uses Tab to switch groups, and Back
        /// calls HandleModalBackNavigation. The log lists at most 20 names, so 25 items log 20
        /// names plus a remainder of 5.
        /// </summary>
        private void AddGroup(List<Selectable> selectables, GridNavigator.LabelResolver resolver = null)
        {
            var group = new GridNavigator(m_parser.Speech);
            group.AllowTab = false;
            group.SetItems(selectables, resolver);
            group.OnBack = HandleModalBackNavigation;
            m_groups.Add(group);

            string preview = string.Join(StringTable.ProfileNameListSeparator, selectables.Take(20).Select(selectable => selectable != null ? selectable.gameObject.name : StringTable.ProfileMissingValue));
            string remainder = selectables.Count > 20 ? string.Format(StringTable.ProfileMoreElements, selectables.Count - 20) : string.Empty;
            FileLogger.Log(string.Format(StringTable.ProfileGroupDetailsLog, new object[] { m_groups.Count, selectables.Count, preview, remainder }));
        }

        /// <summary>
        /// Returns the avatar group index when valid, otherwise 0; callers check that m_groups is
        /// non-empty first.
        /// </summary>
        private int GetCurrentGroupIndex()
        {
            if (m_focusedButtonIndex >= 0 && m_focusedButtonIndex < m_groups.Count)
            {
                return m_focusedButtonIndex;
            }

            return 0;
        }

        /// <summary>
        /// Orders by descending y, then ascending x. Buttons at (100, 500) and (50, 400) give
        /// -4,999,900 and -3,999,950, so the higher one sorts first despite its larger x. The 10000
        /// weight keeps y dominant while x differences stay below 10000 times the y difference.
        /// </summary>
        private static float GetPositionSortKey(Transform t)
        {
            var pos = t.position;
            return -pos.y * 10000f + pos.x;
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. Returns null when no type has the field or its value is not a T.
        /// </summary>
        private static T Get<T>(object obj, string name) where T : class
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(obj) as T;
                }
            }

            return null;
        }

        /// <summary>
        /// Back in any group tries to dismiss the HUB menu.
        /// </summary>
        private static void HandleModalBackNavigation()
        {
            HubMenuAccessibility.TryDismissMenu();
        }
    }
}
