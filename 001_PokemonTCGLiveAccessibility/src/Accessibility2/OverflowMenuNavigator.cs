/*
 * Adds keyboard and speech navigation to the settings overlay that a HUBOverflowMenuController
 * opens. PatchOverflowMenu creates the one shared instance and attaches a Harmony postfix to the
 * controller. That postfix works out which OverlayScreenGroup is showing, stores it with its
 * OverlayManager, and then either pushes the navigator onto the ScreenManager or rebuilds it.
 * BuildAndPublish scans the live overlay for the close button, the page tabs and the current
 * page's controls, and wraps each group in a GridNavigator whose items are spoken through
 * Describe. Reset reads key presses against the focused group, rebuilds when the page changes, and
 * tears everything down on Escape, on back, or when the overlay closes. Control references read by
 * reflection are kept in fields so that Describe and IsArrowToggle can recognise controls by
 * reference.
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
    /// Implements INamedTarget so it can be pushed onto and removed from the ScreenManager. The
    /// static postfix reaches the one instance through the Instance field.
    /// </summary>
    internal sealed class OverflowMenuNavigator : INamedTarget
    {
        /// <summary>
        /// The page values are cast from raw enum numbers and compared with the page that
        /// HUBTabbedSettingsController reports. DefaultPage is also the fallback when that field
        /// cannot be read.
        /// </summary>
        private const HUBTabbedSettingsController.SettingsType AccessibilityPage =
            (HUBTabbedSettingsController.SettingsType)0;
        private const HUBTabbedSettingsController.SettingsType OverflowPage =
            (HUBTabbedSettingsController.SettingsType)1;
        private const HUBTabbedSettingsController.SettingsType DefaultPage =
            (HUBTabbedSettingsController.SettingsType)2;

        /// <summary>
        /// Set by the constructor. The static postfix reaches the navigator only through this
        /// field, so constructing another navigator replaces the one it uses.
        /// </summary>
        private static OverflowMenuNavigator Instance;

        /// <summary>
        /// Supplies the speech output and the target stack that this navigator is pushed onto and
        /// removed from.
        /// </summary>
        private readonly ScreenManager accessibility;

        /// <summary>
        /// The overlay being navigated and the manager used to query and close it. The postfix sets
        /// both, and CloseFromProcess nulls overlayGroup, after which IsOpen reports false.
        /// </summary>
        private OverlayManager overlayManager;
        private OverlayScreenGroup overlayGroup;
        /// <summary>
        /// True from the first push until CloseFromProcess. It decides whether the postfix pushes
        /// the navigator or only rebuilds it in place.
        /// </summary>
        private bool launched;
        private HUBTabbedSettingsController tabController;
        /// <summary>
        /// The navigable groups in Tab order: the optional close button, the optional page tabs,
        /// then the page's control groups. The list is cleared and refilled on every build.
        /// </summary>
        private readonly List<GridNavigator> selectors = new List<GridNavigator>();
        /// <summary>
        /// Filled by GetPageTabToggles. Describe uses the first map to spot a tab toggle, and
        /// GetPageTitle uses the second to name a page.
        /// </summary>
        private readonly Dictionary<Toggle, PageDragTab> pageTabByToggle =
            new Dictionary<Toggle, PageDragTab>();
        private readonly Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab> pageTabByType =
            new Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab>();

        /// <summary>
        /// Index into selectors of the focused group, or -1 when nothing has focus.
        /// tabSelectorIndex is the index of the page tab group, or -1 when no tabs were added.
        /// </summary>
        private int currentSelectorIndex = -1;
        private int tabSelectorIndex = -1;

        /// <summary>
        /// The page type and page root found at the last build. HasPageChanged compares the live
        /// values against these.
        /// </summary>
        private HUBTabbedSettingsController.SettingsType currentPage = DefaultPage;
        private GameObject currentPageObject;
        private HUBOverflowSettingsController currentOverflowPage;
        private MonoBehaviour currentBattlePage;

        /// <summary>
        /// Control references read by reflection from the page controllers. ResetState nulls them
        /// all, and Describe and IsArrowToggle compare against them by reference, so a control from
        /// a previous page is no longer matched.
        /// </summary>
        private Button closeButton;
        private Button feedbackButton;
        private Slider musicVolumeSlider;
        private Slider effectVolumeSlider;
        private TMP_Dropdown timeSignificantActionsDropdown;
        private Toggle idleTimerToggle;
        private Toggle cameraShakeToggle;
        private Toggle focusCameraOnPlayToggle;
        private Toggle gameBoardAnimToggle;
        private Toggle frontEndVfxToggle;
        private Toggle cardBattleVfxToggle;
        /// <summary>
        /// The foil option Selector, its two buttons, and whichever of them is offered as the
        /// single navigable foil item.
        /// </summary>
        private Selector foilSelector;
        private Button foilSelectorLogicA;
        private Button foilSelectorLogicB;
        private Button foilSelectorButton;
        /// <summary>
        /// Description and value texts shown beside the battle-page controls. They feed the
        /// fallback speech, and FindSectionLabel skips them when it looks for a heading.
        /// </summary>
        private LocText gameBoardDescription;
        private LocText gameBoardValue;
        private LocText foilAnimationsDescription;
        private LocText foilAnimationsValue;
        private LocText frontEndVfxDescription;
        private LocText frontEndVfxValue;
        private LocText cardBattleVfxDescription;
        private LocText cardBattleVfxValue;
        // Dropdown value that has been applied, and the one being browsed with the arrow keys.
        private int committedDropdownValue;
        private int pendingDropdownValue;
        /// <summary>
        /// The item that had focus during the previous Reset, used to detect entering or leaving
        /// the dropdown.
        /// </summary>
        private Selectable lastSelected;
        /// <summary>
        /// Set when a build found no page controls while the overlay was still animating. The next
        /// Reset retries the build before handling any keys.
        /// </summary>
        private bool rebuildPending;

        public string Name
        {
            // The localised title, spoken on open and passed to the ScreenManager as the paused
            // title.
            get
            {
                return Localize(StringTable.mc());
            }
        }

        public OverflowMenuNavigator(ScreenManager platform)
        {
            // Only stores the platform and publishes this instance for the static postfix. Pushing
            // happens later, in the postfix.
            accessibility = platform;
            Instance = this;
        }

        public static void PatchOverflowMenu(HarmonyLib.Harmony harmony, ScreenManager platform)
        {
            // The new instance is kept alive through the static Instance field, so the result of
            // new is not stored.
            new OverflowMenuNavigator(platform);

            // Both the target method and the postfix are looked up by name only. If the target
            // cannot be found, the method logs an error and returns without patching, and the
            // navigator never receives an overlay.
            MethodInfo method = AccessTools.Method(
                typeof(HUBOverflowMenuController),
                StringTable.mD(),
                null,
                null
            );

            if (method == null)
            {
                FileLogger.LogError(StringTable.md());
                return;
            }

            // A Harmony postfix runs after the original method, so the overlay that method opened
            // can already be queried.
            harmony.Patch(method, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(OverflowMenuNavigator), StringTable.mE(), null, null)
            ));

            FileLogger.Log(StringTable.me());
        }

        /// <summary>
        /// Harmony injects __instance and, by matching parameter name, the original overlayManager
        /// argument. The method reads two candidate groups from the controller by reflection, picks
        /// the one that is showing, and hands it to the shared instance. Any exception is logged
        /// and not passed back to the patched method's caller.
        /// </summary>
        private static void OnClickSettings_Postfix(
            HUBOverflowMenuController __instance,
            OverlayManager overlayManager
        )
        {
            try
            {
                if (Instance == null || __instance == null)
                {
                    return;
                }

                // When the injected argument is null, the controller's own manager field is read
                // instead.
                OverlayManager manager = overlayManager
                    ?? GetField<OverlayManager>(__instance, StringTable.Mt());

                OverlayScreenGroup materialSettings = GetField<OverlayScreenGroup>(
                    __instance,
                    StringTable.mF()
                );

                OverlayScreenGroup settings = GetField<OverlayScreenGroup>(
                    __instance,
                    StringTable.mf()
                );

                OverlayScreenGroup target = ResolveMainSettingsTarget(
                    manager,
                    materialSettings,
                    settings
                );

                // Neither candidate could be resolved, so the navigator keeps its previous overlay
                // and launched state unchanged.
                if (target == null)
                {
                    FileLogger.LogWarning(StringTable.mG());
                    return;
                }

                Instance.overlayManager = manager;
                Instance.overlayGroup = target;

                // The first open pushes the navigator. Later calls while it is still launched mean
                // the overlay was opened again, so it is rebuilt and announced.
                if (!Instance.launched)
                {
                    Instance.launched = true;
                    Instance.accessibility.Push(Instance);
                }
                else
                {
                    Instance.Open(true);
                }
            }
            catch (Exception exception)
            {
                FileLogger.LogError(StringTable.mg() + exception.Message);
            }
        }

        // Prefers whichever group OverlayManager reports currently open, then falls back
        // to whichever is currently active in the hierarchy, then to the second group
        // and finally the first.
        private static OverlayScreenGroup ResolveMainSettingsTarget(
            OverlayManager manager,
            OverlayScreenGroup materialSettings,
            OverlayScreenGroup settings
        )
        {
            if (manager != null)
            {
                // Failures from IsOverlayOpen are swallowed so the hierarchy checks below still
                // run.
                try
                {
                    if (materialSettings != null && manager.IsOverlayOpen(materialSettings))
                    {
                        return materialSettings;
                    }

                    if (settings != null && manager.IsOverlayOpen(settings))
                    {
                        return settings;
                    }
                }
                catch
                {
                }
            }

            if (materialSettings != null &&
                materialSettings.gameObject.activeInHierarchy)
            {
                return materialSettings;
            }

            if (settings != null && settings.gameObject.activeInHierarchy)
            {
                return settings;
            }

            // Nothing is known to be showing, so this returns settings, or materialSettings when
            // settings is null. It returns null only when both are missing, which the caller logs
            // as a warning.
            return settings ?? materialSettings;
        }

        // ---------------------------------------------------------------
        // INamedTarget interface
        // ---------------------------------------------------------------
        public void Activate()
        {
            // Activation, Focus while open, and Exit all rebuild from scratch with announce set,
            // so no control reference from an earlier build survives.
            Open(true);
        }

        public void Focus()
        {
            // Rebuilds only while the overlay is open. Otherwise the next Reset finds it closed
            // and tears the navigator down.
            if (IsOpen())
            {
                Open(true);
            }
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Open(true);
        }

        public string GetDescription()
        {
            // When closed, a fixed string is returned. When open, the result is a formatted status
            // of the page, the page root's instance ID (0 if none), the group index and the
            // focused group's own Index (-1 when there is no group or no focus).
            if (!IsOpen())
            {
                return StringTable.mH();
            }

            int selectorRaw = selectors.Count > 0 && currentSelectorIndex >= 0
                ? selectors[currentSelectorIndex].Index
                : -1;

            int targetId = currentPageObject != null
                ? currentPageObject.GetInstanceID()
                : 0;

            return string.Format(
                StringTable.mh(),
                currentPage,
                targetId,
                currentSelectorIndex,
                selectorRaw
            );
        }

        public void Reset()
        {
            // Covers the overlay closing by any route, not only through this navigator.
            // CloseFromProcess does nothing once launched is false.
            if (!IsOpen())
            {
                CloseFromProcess();
                return;
            }

            // Keys are ignored while the application window lacks focus, so typing in another
            // window does not change settings.
            if (!Application.isFocused)
            {
                return;
            }

            // GetKeyDown is true only in the frame a key went down, so every check here acts once
            // per press.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseFromProcess();
                return;
            }

            // A pending rebuild or a page switch is handled before any key, so that keys act on
            // the current page's controls rather than stale references.
            if (rebuildPending)
            {
                Open(true);
                return;
            }

            if (HasPageChanged())
            {
                Open(true);
                return;
            }

            // With no valid group there is nothing to navigate until a later build adds one.
            if (selectors.Count == 0 || currentSelectorIndex < 0 || currentSelectorIndex >= selectors.Count)
            {
                return;
            }

            GridNavigator navigator = selectors[currentSelectorIndex];
            Selectable current = navigator.Current;

            // Leaving the dropdown without confirming undoes the browsed option, so arrow browsing
            // alone does not change the setting.
            if (lastSelected == timeSignificantActionsDropdown && current != timeSignificantActionsDropdown)
            {
                RevertDropdown();
            }

            // Entering the dropdown records its applied value as both committed and pending, which
            // is the baseline for browsing and reverting.
            if (current == timeSignificantActionsDropdown &&
                lastSelected != timeSignificantActionsDropdown &&
                timeSignificantActionsDropdown != null)
            {
                committedDropdownValue = pendingDropdownValue = timeSignificantActionsDropdown.value;
            }

            lastSelected = current;

            // Left and Right change the value of a slider, the dropdown or an arrow toggle. Each
            // handled branch returns, so the Tab, group-crossing and ResetPosition handling below
            // does not also run for that key.
            bool left = Input.GetKeyDown(KeyCode.LeftArrow);
            bool right = Input.GetKeyDown(KeyCode.RightArrow);

            if (left || right)
            {
                Slider slider = current as Slider;

                if (slider != null && slider.interactable)
                {
                    // A slider steps by a tenth of its range. For a 0 to 1 slider the step is 0.1,
                    // so Right at 0.95 gives 1.05, which is clamped to 1. A zero-width range would
                    // give a step of 0, so 0.1 is used instead.
                    float step = (slider.maxValue - slider.minValue) * 0.1f;

                    if (step <= 0f)
                    {
                        step = 0.1f;
                    }

                    slider.value = Mathf.Clamp(
                        slider.value + (right ? step : -step),
                        slider.minValue,
                        slider.maxValue
                    );
                    navigator.MoveVertical(true, true);
                    return;
                }

                if (current == timeSignificantActionsDropdown &&
                    timeSignificantActionsDropdown != null &&
                    timeSignificantActionsDropdown.options != null &&
                    timeSignificantActionsDropdown.options.Count > 0)
                {
                    int optionCount = timeSignificantActionsDropdown.options.Count;
                    // Options cycle with wrap-around. With 3 options and pending 0, Left gives (0
                    // - 1 + 3) % 3 = 2, and Right from 2 gives (2 + 1 + 3) % 3 = 0.
                    // SetValueWithoutNotify shows the option without raising onValueChanged, so
                    // the setting stays as it was until Enter.
                    pendingDropdownValue = (pendingDropdownValue + (right ? 1 : -1) + optionCount) % optionCount;
                    timeSignificantActionsDropdown.SetValueWithoutNotify(pendingDropdownValue);
                    timeSignificantActionsDropdown.RefreshShownValue();
                    // Speaks the browsed option directly. Describe reads the dropdown's value,
                    // which SetValueWithoutNotify has just updated.
                    accessibility.Speech.A(Describe(timeSignificantActionsDropdown), true);
                    return;
                }

                // Right always sets an arrow toggle on and Left always sets it off, rather than
                // flipping it. Pressing the same direction twice changes nothing the second time,
                // but the key is still consumed.
                if (IsArrowToggle(current))
                {
                    Toggle toggle = current as Toggle;

                    if (toggle != null)
                    {
                        if (toggle.isOn != right)
                        {
                            toggle.isOn = right;
                            navigator.MoveVertical(true, true);
                        }

                        return;
                    }
                }
            }

            bool confirm = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool space = Input.GetKeyDown(KeyCode.Space);

            // Enter applies the browsed option. The dropdown is first put back to the committed
            // value silently, so that assigning the pending value is a real change and raises
            // onValueChanged once. TMP_Dropdown does not notify when it is assigned the value it
            // already holds.
            if (confirm && current == timeSignificantActionsDropdown && timeSignificantActionsDropdown != null)
            {
                if (pendingDropdownValue != committedDropdownValue)
                {
                    timeSignificantActionsDropdown.SetValueWithoutNotify(committedDropdownValue);
                    timeSignificantActionsDropdown.value = pendingDropdownValue;
                    committedDropdownValue = pendingDropdownValue;
                }

                return;
            }

            // Enter or Space on the foil button returns early, so neither the toggle flip below
            // nor ResetPosition runs for that press.
            if ((confirm || space) && current == foilSelectorButton)
            {
                return;
            }

            // Enter flips an arrow toggle, unlike Left and Right, which set a fixed state.
            if (confirm && IsArrowToggle(current))
            {
                Toggle toggle = current as Toggle;

                if (toggle != null)
                {
                    toggle.isOn = !toggle.isOn;
                    navigator.MoveVertical(true, true);
                    return;
                }
            }

            // Tab and Shift+Tab cycle through the groups with wrap-around. With 4 groups,
            // Shift+Tab from 0 gives (0 - 1 + 4) % 4 = 3. With only one group the key is consumed
            // and focus does not move.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                if (selectors.Count > 1)
                {
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    currentSelectorIndex = (currentSelectorIndex + (shift ? -1 : 1) + selectors.Count) % selectors.Count;
                    selectors[currentSelectorIndex].MoveHorizontal(true, true);
                }

                return;
            }

            // Up on a group's top row moves to the previous group, passing along the current
            // column. Down on the bottom row moves to the next group. Neither wraps past the first
            // or last group.
            if (Input.GetKeyDown(KeyCode.UpArrow) && currentSelectorIndex > 0 && navigator.IsAtTopRow)
            {
                int column = navigator.CurrentColumn;
                currentSelectorIndex--;
                selectors[currentSelectorIndex].MoveToColumn(column, true, true);
                return;
            }

            if (Input.GetKeyDown(KeyCode.DownArrow) &&
                currentSelectorIndex < selectors.Count - 1 &&
                navigator.IsAtBottomRow)
            {
                int column = navigator.CurrentColumn;
                currentSelectorIndex++;
                selectors[currentSelectorIndex].MoveToRow(column, true, true);
                return;
            }

            // Keys not handled above reach ResetPosition on the focused group. The page is then
            // checked again, so a switch that happened since the earlier check causes a rebuild.
            navigator.ResetPosition();

            if (HasPageChanged())
            {
                Open(true);
            }
        }

        // ---------------------------------------------------------------
        // Open / Rebuild
        // ---------------------------------------------------------------
        private void Open(bool announce)
        {
            try
            {
                // Build failures are logged and clear rebuildPending, so a build that keeps
                // throwing is not retried on every Reset.
                BuildAndPublish(announce);
            }
            catch (Exception exception)
            {
                rebuildPending = false;
                FileLogger.LogError(StringTable.mI() + exception.Message);
            }
        }

        /// <summary>
        /// Discards every group and rebuilds from the live overlay: the close button, the page
        /// tabs, then the current page's controls, using either the tabbed layout or the tab-less
        /// overflow layout. If no page controls were found while the overlay is still animating, it
        /// sets rebuildPending and stops so that Reset retries. Otherwise it picks the starting
        /// group and, when announcing, speaks the title and moves onto the first item.
        /// </summary>
        private void BuildAndPublish(bool announce)
        {
            if (overlayGroup == null)
            {
                return;
            }

            // Must run before ResetState nulls the dropdown reference, because after that an
            // uncommitted browse could no longer be undone.
            RevertDropdown();

            RectTransform rt = overlayGroup.transform as RectTransform;
            if (rt != null)
            {
                // Forces canvas and layout updates so that the positions used for reading order
                // match the current layout.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }

            ResetState();

            // The close button is the first active and enabled button whose object name contains a
            // fixed substring, compared case-insensitively.
            closeButton = overlayGroup.GetComponentsInChildren<Button>(false)
                .Where(button => button != null && button.isActiveAndEnabled)
                .FirstOrDefault(button =>
                    button.gameObject.name.IndexOf(StringTable.eB(), StringComparison.OrdinalIgnoreCase) >= 0);

            if (closeButton != null)
            {
                AddSelectors(new List<Selectable>{ closeButton }, null, false, false);
            }

            tabController = FindTabbedSettingsController();

            if (tabController != null)
            {
                List<Toggle> tabToggles = GetPageTabToggles(tabController);

                if (tabToggles.Count > 0)
                {
                    // Recorded before the group is added, so it equals the tab group's index in
                    // selectors.
                    tabSelectorIndex = selectors.Count;

                    // The tabs form one horizontal group in radio mode, whereas every control
                    // group is vertical.
                    GridNavigator tabWidget = AddSelectors(
                        tabToggles.Cast<Selectable>().ToList(),
                        null,
                        true,
                        true
                    );

                    // Focus starts on the tab that is on. If none is on, the group keeps its
                    // default position.
                    int activeIndex = tabToggles.FindIndex(
                        delegate(Toggle toggle)
                        {
                            return toggle.isOn;
                        }
                    );

                    if (activeIndex >= 0)
                    {
                        tabWidget.SelectItemAt(activeIndex, false, false);
                    }
                }

                // Also sets currentPage through the out parameter, corrected to match the page
                // root that is returned.
                currentPageObject = GetCurrentPageObject(
                    tabController,
                    out currentPage
                );
            }

            // beforeCount separates the close and tab groups from the page's control groups, so
            // addedCount counts page controls only.
            int beforeCount = selectors.Count;

            if (tabController != null)
            {
                if (currentPageObject != null)
                {
                    if (currentPage == OverflowPage)
                    {
                        currentOverflowPage = FindOverflowPage(currentPageObject);

                        if (currentOverflowPage != null)
                        {
                            AddSelectorsForOverflowPage(
                                currentOverflowPage,
                                currentPageObject
                            );
                        }
                    }
                    else if (currentPage == AccessibilityPage)
                    {
                        currentBattlePage = FindBattleSettingsController(currentPageObject);

                        if (currentBattlePage != null)
                        {
                            AddSelectorsForBattleAccessibilityPage(currentBattlePage);
                        }
                    }
                }
            }
            else
            {
                // Without a tab controller the overlay is treated as a single overflow page. The
                // active switcher child that contains that page becomes the search root for
                // language buttons.
                currentOverflowPage = FindOverflowPage(overlayGroup.gameObject);

                if (currentOverflowPage != null)
                {
                    AddSelectorsForOverflowPage(
                        currentOverflowPage,
                        GetOverflowSwitcherChild(currentOverflowPage)
                    );
                }
            }

            int addedCount = selectors.Count - beforeCount;

            // Retries only when a page was expected, nothing was added, and the overlay's
            // animation is not yet idle. Example: tabs present, 0 page groups and the animation
            // still running gives true. Once the animation is idle, an empty page is accepted and
            // focus falls back to the tabs.
            rebuildPending =
                (tabController != null || currentOverflowPage != null) &&
                addedCount == 0 &&
                !IsOverlaySettled();

            if (rebuildPending)
            {
                return;
            }

            // Focus starts on the first page control group, else on the tabs, else on the first
            // group (the close button if one was found), else on nothing.
            if (addedCount > 0)
            {
                currentSelectorIndex = beforeCount;
            }
            else if (tabSelectorIndex >= 0)
            {
                currentSelectorIndex = tabSelectorIndex;
            }
            else
            {
                currentSelectorIndex = selectors.Count > 0 ? 0 : -1;
            }

            // Without announce, or with no groups at all, the build ends silently.
            if (!announce || currentSelectorIndex < 0)
            {
                return;
            }

            accessibility.SetPausedTitle(this, Name);
            accessibility.Speech.A(Name, true);
            selectors[currentSelectorIndex].MoveHorizontal(true, false);

            // Logs the group count followed by each group's name (or the close label) and item
            // count.
            FileLogger.Log(
                string.Format(StringTable.mi(), selectors.Count) +
                string.Join(StringTable.CU(), selectors.Select(delegate(GridNavigator widget)
                {
                    return string.Format(
                        StringTable.pl(),
                        widget.GroupName ?? Localize(StringTable.NA()),
                        widget.Count
                    );
                }))
            );
        }

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------
        private void ResetState()
        {
            // Clears every collection and control reference so nothing from the previous page
            // survives. The committed and pending dropdown values are left as they are, which is
            // why RevertDropdown runs before this.
            selectors.Clear();
            pageTabByToggle.Clear();
            pageTabByType.Clear();
            currentSelectorIndex = -1;
            tabSelectorIndex = -1;
            tabController = null;
            currentPage = DefaultPage;
            currentPageObject = null;
            currentOverflowPage = null;
            currentBattlePage = null;

            closeButton = feedbackButton = null;
            musicVolumeSlider = effectVolumeSlider = null;
            timeSignificantActionsDropdown = null;
            idleTimerToggle = cameraShakeToggle = focusCameraOnPlayToggle =
                gameBoardAnimToggle = frontEndVfxToggle = cardBattleVfxToggle = null;
            foilSelector = null;
            foilSelectorLogicA = foilSelectorLogicB = foilSelectorButton = null;
            gameBoardDescription = gameBoardValue =
                foilAnimationsDescription = foilAnimationsValue =
                frontEndVfxDescription = frontEndVfxValue =
                cardBattleVfxDescription = cardBattleVfxValue = null;
            lastSelected = null;
        }

        private void RevertDropdown()
        {
            // Nothing to undo when no dropdown is known or the browsed value equals the applied
            // one.
            if (timeSignificantActionsDropdown == null || pendingDropdownValue == committedDropdownValue)
            {
                return;
            }

            // Restores the applied value silently and refreshes the caption, so no settings change
            // is raised.
            timeSignificantActionsDropdown.SetValueWithoutNotify(committedDropdownValue);
            timeSignificantActionsDropdown.RefreshShownValue();
            pendingDropdownValue = committedDropdownValue;
        }

        /// <summary>
        /// The launched guard makes any repeated call do nothing after the first. The method
        /// reverts uncommitted dropdown browsing and closes the overlay if the manager still
        /// reports it open. It then drops the overlay and removes this target, so the next postfix
        /// call pushes it again.
        /// </summary>
        private void CloseFromProcess()
        {
            if (!launched)
            {
                return;
            }

            launched = false;
            rebuildPending = false;
            RevertDropdown();

            try
            {
                if (overlayManager != null && overlayGroup != null && overlayManager.IsOverlayOpen(overlayGroup))
                {
                    overlayManager.CloseOverlay(overlayGroup);
                }
            }
            catch (Exception exception)
            {
                FileLogger.LogError(StringTable.mz() + exception.Message);
            }

            overlayGroup = null;
            accessibility.Remove(this);
        }

        private bool IsOpen()
        {
            // Asks the manager first. If there is no manager, or the query throws, it falls back
            // to whether the overlay object is active in the hierarchy.
            if (overlayGroup == null)
            {
                return false;
            }

            try
            {
                if (overlayManager != null)
                {
                    return overlayManager.IsOverlayOpen(overlayGroup);
                }
            }
            catch
            {
            }

            return overlayGroup.gameObject.activeInHierarchy;
        }

        private bool IsOverlaySettled()
        {
            // Settled means there is no AnimatedSetActive, or that component reports it is visible
            // and idle. A throwing check also counts as settled, so a failing check cannot keep
            // rebuildPending set forever.
            try
            {
                AnimatedSetActive animation = overlayGroup != null
                    ? overlayGroup.GetComponent<AnimatedSetActive>()
                    : null;
                return animation == null || animation.IsAnimationVisibleAndIdle();
            }
            catch
            {
                return true;
            }
        }

        private bool HasPageChanged()
        {
            if (overlayGroup == null)
            {
                return false;
            }

            // Compares live lookups against the values saved at build time. A change is reported
            // when the tab controller differs (including one appearing or disappearing), when the
            // page root or type differs, or, without tabs, when the overflow controller differs.
            // Errors are logged and reported as no change.
            try
            {
                HUBTabbedSettingsController controller = FindTabbedSettingsController();

                if (controller != tabController)
                {
                    return true;
                }

                if (controller != null)
                {
                    HUBTabbedSettingsController.SettingsType page;
                    return GetCurrentPageObject(controller, out page) != currentPageObject ||
                        page != currentPage;
                }

                return FindOverflowPage(overlayGroup.gameObject) != currentOverflowPage;
            }
            catch (Exception exception)
            {
                FileLogger.LogError(StringTable.mk() + exception.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Tab discovery
        // ---------------------------------------------------------------
        private HUBTabbedSettingsController FindTabbedSettingsController()
        {
            if (overlayGroup == null)
            {
                return null;
            }

            // Passing false to GetComponentsInChildren skips inactive objects, and
            // isActiveAndEnabled also drops disabled components.
            return overlayGroup.GetComponentsInChildren<HUBTabbedSettingsController>(false)
                .FirstOrDefault(controller => controller != null && controller.isActiveAndEnabled);
        }

        private static HUBOverflowSettingsController FindOverflowPage(GameObject root)
        {
            return root.GetComponentsInChildren<HUBOverflowSettingsController>(false)
                .FirstOrDefault(controller => controller != null && controller.isActiveAndEnabled);
        }

        private static MonoBehaviour FindBattleSettingsController(GameObject root)
        {
            // Prefers a BattleAccessibilitySettingsController and falls back to a
            // HUBOverflowAccessibilitySettingsController. Either one is returned as a
            // MonoBehaviour, because its fields are only read by reflection.
            BattleAccessibilitySettingsController battle = root
                .GetComponentsInChildren<BattleAccessibilitySettingsController>(false)
                .FirstOrDefault(controller => controller != null && controller.isActiveAndEnabled);

            if (battle != null)
            {
                return battle;
            }

            return root.GetComponentsInChildren<HUBOverflowAccessibilitySettingsController>(false)
                .FirstOrDefault(controller => controller != null && controller.isActiveAndEnabled);
        }

        private List<Toggle> GetPageTabToggles(HUBTabbedSettingsController tabController)
        {
            // Reads a SettingsType to PageDragTab map by reflection and keeps the tabs whose
            // object is active and whose toggle is active and enabled. Each kept tab is recorded
            // in both lookups, and the toggles are returned in reading order. An unreadable map
            // yields an empty list, so no tab group is added.
            List<Toggle> result = new List<Toggle>();
            IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, PageDragTab>> tabs =
                GetSettingsTypeMap<PageDragTab>(
                    tabController,
                    StringTable.mJ()
                );

            if (tabs == null)
            {
                return result;
            }

            foreach (KeyValuePair<HUBTabbedSettingsController.SettingsType, PageDragTab> entry in tabs)
            {
                HUBTabbedSettingsController.SettingsType type = entry.Key;
                PageDragTab tab = entry.Value;

                if (tab == null || !tab.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Toggle toggle = tab.toggle;

                if (toggle == null || !toggle.isActiveAndEnabled)
                {
                    continue;
                }

                pageTabByToggle[toggle] = tab;
                pageTabByType[type] = tab;
                result.Add(toggle);
            }

            // Sorting by screen position rather than map order makes Left and Right follow the
            // visible tab strip.
            result.Sort(
                delegate(Toggle left, Toggle right)
                {
                    return GetReadingOrder(left.transform).CompareTo(GetReadingOrder(right.transform));
                }
            );

            return result;
        }

        private static GameObject GetCurrentPageObject(
            HUBTabbedSettingsController tabController,
            out HUBTabbedSettingsController.SettingsType currentPage
        )
        {
            // Reads the controller's current page, using DefaultPage when the field is unreadable,
            // and returns that page's root if it is active. Otherwise the first active page in the
            // map is used and the out value is corrected to its key, so currentPage matches any
            // root that is returned. Returns null when no page is active or the map cannot be
            // read.
            currentPage = GetField<HUBTabbedSettingsController.SettingsType>(
                tabController,
                StringTable.mj(),
                DefaultPage
            );

            IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, GameObject>> pages =
                GetSettingsTypeMap<GameObject>(
                    tabController,
                    StringTable.mK()
                );

            if (pages == null)
            {
                return null;
            }

            foreach (KeyValuePair<HUBTabbedSettingsController.SettingsType, GameObject> entry in pages)
            {
                if (entry.Key == currentPage && entry.Value != null && entry.Value.activeInHierarchy)
                {
                    return entry.Value;
                }
            }

            foreach (KeyValuePair<HUBTabbedSettingsController.SettingsType, GameObject> entry in pages)
            {
                if (entry.Value != null && entry.Value.activeInHierarchy)
                {
                    currentPage = entry.Key;
                    return entry.Value;
                }
            }

            return null;
        }

        private static IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, TValue>> GetSettingsTypeMap<TValue>(
            object source,
            string fieldName
        )
        {
            // A Dictionary keyed by SettingsType satisfies this cast. The result is null when the
            // field is missing or of another type.
            return GetField<object>(source, fieldName)
                as IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, TValue>>;
        }

        private string GetPageTitle(HUBTabbedSettingsController.SettingsType page)
        {
            PageDragTab tab;

            // Null when the page has no recorded tab, which AddSelectors accepts as a group with
            // no name.
            if (!pageTabByType.TryGetValue(page, out tab) || tab == null)
            {
                return null;
            }

            string id = tab.GetLocTextID();
            string text = Localize(id);

            // Localize returns the ID itself when it cannot resolve it, hence the text != id test
            // before the tab's LocText field is used instead.
            if (!string.IsNullOrWhiteSpace(text) && text != id)
            {
                return text;
            }

            return GetLocText(GetField<LocText>(tab, StringTable.mZ()));
        }

        // ---------------------------------------------------------------
        // Pages
        // ---------------------------------------------------------------
        private GameObject GetOverflowSwitcherChild(HUBOverflowSettingsController page)
        {
            if (overlayGroup != null)
            {
                // Includes inactive switchers, but only accepts a child that is itself active and
                // is either the page or one of the page's ancestors.
                foreach (HUBOverflowSettingsSwitcher switcher in
                    overlayGroup.GetComponentsInChildren<HUBOverflowSettingsSwitcher>(true))
                {
                    GameObject child = GetField<GameObject>(switcher, StringTable.mL());

                    if (child != null && child.activeInHierarchy)
                    {
                        if (page.transform == child.transform || page.transform.IsChildOf(child.transform))
                        {
                            return child;
                        }
                    }
                }
            }

            // With no matching child, the whole overlay becomes the search root, or the page
            // itself when there is no overlay.
            return overlayGroup != null ? overlayGroup.gameObject : page.gameObject;
        }

        private void AddSelectorsForOverflowPage(
            HUBOverflowSettingsController page,
            GameObject switcherChild
        )
        {
            // Collects the overflow page's controls into named groups, dropping the empty ones.
            // The remaining groups are ordered by their top-left-most item, so Tab order follows
            // the screen layout rather than the order in this method.
            var groups = new List<System.ValueTuple<string, List<Selectable>>>();

            feedbackButton = GetField<Button>(page, StringTable.ml());
            GameObject feedbackWrapper = GetField<GameObject>(
                page,
                StringTable.mM()
            );

            // The feedback button counts only when it is usable and its wrapper, if found, is
            // active. The group name comes from the wrapper's text, else from a localised default.
            if (IsUsable(feedbackButton) &&
                (feedbackWrapper == null || feedbackWrapper.activeInHierarchy))
            {
                string name = GetLocText(
                    feedbackWrapper != null
                        ? feedbackWrapper.GetComponentInChildren<LocText>(false)
                        : null
                );

                if (string.IsNullOrWhiteSpace(name))
                {
                    name = Localize(StringTable.mm());
                }

                groups.Add(
                    new System.ValueTuple<string, List<Selectable>>(
                        name,
                        new List<Selectable>{ feedbackButton }
                    )
                );
            }

            musicVolumeSlider = GetField<Slider>(page, StringTable.mN());
            effectVolumeSlider = GetField<Slider>(page, StringTable.mn());
            List<Selectable> volumeControls = NativeControlsOnly(
                musicVolumeSlider,
                effectVolumeSlider
            );

            if (volumeControls.Count > 0)
            {
                groups.Add(
                    new System.ValueTuple<string, List<Selectable>>(
                        Localize(StringTable.mO()),
                        volumeControls
                    )
                );
            }

            timeSignificantActionsDropdown = GetField<TMP_Dropdown>(page, StringTable.mo());
            idleTimerToggle = GetField<Toggle>(page, StringTable.mP());
            List<Selectable> gameplayItems = NativeControlsOnly(
                timeSignificantActionsDropdown,
                idleTimerToggle
            );

            if (gameplayItems.Count > 0)
            {
                groups.Add(
                    new System.ValueTuple<string, List<Selectable>>(
                        Localize(StringTable.mp()),
                        gameplayItems
                    )
                );
            }

            cameraShakeToggle = GetField<Toggle>(page, StringTable.mQ());
            focusCameraOnPlayToggle = GetField<Toggle>(page, StringTable.mq());
            List<Selectable> cameraItems = NativeControlsOnly(
                cameraShakeToggle,
                focusCameraOnPlayToggle
            );

            if (cameraItems.Count > 0)
            {
                groups.Add(
                    new System.ValueTuple<string, List<Selectable>>(
                        Localize(StringTable.mR()),
                        cameraItems
                    )
                );
            }

            // Each language button contributes the Button from its field, or else the first Button
            // below it, including inactive ones. Inactive or disabled results are then dropped and
            // the rest are sorted in reading order.
            List<Selectable> languageItems = switcherChild
                .GetComponentsInChildren<LanguageSelectionButton>(false)
                .Select<LanguageSelectionButton, Selectable>(languageButton =>
                    GetField<Button>(languageButton, StringTable.pM())
                    ?? languageButton.GetComponentInChildren<Button>(true))
                .Where(item => item != null && item.isActiveAndEnabled)
                .OrderBy(item => GetReadingOrder(item.transform))
                .ToList();

            if (languageItems.Count > 0)
            {
                groups.Add(
                    new System.ValueTuple<string, List<Selectable>>(
                        Localize(StringTable.mr()),
                        languageItems
                    )
                );
            }

            // Example: a group whose top item is at y=300 gets a key near -3,000,000, while one at
            // y=100 gets about -1,000,000, so the higher group comes first.
            groups.Sort(
                delegate(
                    System.ValueTuple<string, List<Selectable>> left,
                    System.ValueTuple<string, List<Selectable>> right
                )
                {
                    return GetRunGeometry(left.Item2).CompareTo(GetRunGeometry(right.Item2));
                }
            );

            foreach (System.ValueTuple<string, List<Selectable>> entry in groups)
            {
                AddSelectors(entry.Item2, entry.Item1, false, false);
            }
        }

        private void AddSelectorsForBattleAccessibilityPage(MonoBehaviour page)
        {
            // Reads the four visual-effects controls and the texts beside them from the page by
            // reflection. The usable controls become one vertical group, titled with the current
            // page's tab name.
            gameBoardAnimToggle = GetField<Toggle>(page, StringTable.mS());
            gameBoardDescription = GetField<LocText>(page, StringTable.ms());
            gameBoardValue = GetField<LocText>(page, StringTable.mT());
            foilSelector = GetField<Selector>(page, StringTable.mt());
            foilAnimationsDescription = GetField<LocText>(page, StringTable.mU());

            if (foilSelector != null)
            {
                foilSelectorLogicA = GetField<Button>(foilSelector, StringTable.mu());
                foilSelectorLogicB = GetField<Button>(foilSelector, StringTable.mV());
                foilAnimationsValue = GetField<LocText>(foilSelector, StringTable.mv());
                // The foil option is reached through one of the Selector's two buttons, with
                // LogicB preferred. If neither is usable, the foil item is left out of the group.
                foilSelectorButton = IsUsable(foilSelectorLogicB)
                    ? foilSelectorLogicB
                    : IsUsable(foilSelectorLogicA) ? foilSelectorLogicA : null;
            }

            frontEndVfxToggle = GetField<Toggle>(page, StringTable.mW());
            frontEndVfxDescription = GetField<LocText>(page, StringTable.mw());
            frontEndVfxValue = GetField<LocText>(page, StringTable.mX());
            cardBattleVfxToggle = GetField<Toggle>(page, StringTable.mx());
            cardBattleVfxDescription = GetField<LocText>(page, StringTable.mY());
            cardBattleVfxValue = GetField<LocText>(page, StringTable.my());

            List<Selectable> battleVfxControls = NativeControlsOnly(
                gameBoardAnimToggle,
                foilSelectorButton,
                frontEndVfxToggle,
                cardBattleVfxToggle
            );

            if (battleVfxControls.Count > 0)
            {
                AddSelectors(battleVfxControls, GetPageTitle(currentPage), false, false);
            }
        }

        // ---------------------------------------------------------------
        // Selector registration
        // ---------------------------------------------------------------
        private static List<Selectable> NativeControlsOnly(params Selectable[] items)
        {
            // Keeps non-null, active and enabled items in argument order, which sets the item
            // order inside the group.
            List<Selectable> result = new List<Selectable>();

            foreach (Selectable item in items)
            {
                if (IsUsable(item))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        private GridNavigator AddSelectors(
            List<Selectable> items,
            string groupName,
            bool horizontal = false,
            bool radioToggleMode = false
        )
        {
            // Tab is turned off in the navigator because Reset handles it across groups. Only one
            // axis is enabled, and the back action closes the whole navigator rather than a single
            // group.
            GridNavigator selector = new GridNavigator(accessibility.Speech)
            {
                AllowTab = false,
                AllowVertical = !horizontal,
                AllowHorizontal = horizontal,
                RadioToggleMode = radioToggleMode,
                GroupName = groupName,
                OnBack = CloseFromProcess,
            };

            selector.SetItems(
                items,
                delegate(Selectable item)
                {
                    return Describe(item);
                }
            );

            selectors.Add(selector);
            return selector;
        }

        private static float GetRunGeometry(List<Selectable> items)
        {
            // Returns the smallest reading-order key among the non-null items, which is the
            // top-most and then left-most item. An empty list gives float.MaxValue, which sorts
            // that group last.
            float result = float.MaxValue;

            foreach (Selectable item in items)
            {
                if (item == null)
                {
                    continue;
                }

                float order = GetReadingOrder(item.transform);

                if (order < result)
                {
                    result = order;
                }
            }

            return result;
        }

        private bool IsArrowToggle(Selectable item)
        {
            // Only the six known setting toggles get Left/Right on-off handling and Enter
            // flipping. Tab toggles and any other toggles do not match here.
            return item != null &&
                (ReferenceEquals(item, gameBoardAnimToggle) ||
                    ReferenceEquals(item, frontEndVfxToggle) ||
                    ReferenceEquals(item, cardBattleVfxToggle) ||
                    ReferenceEquals(item, cameraShakeToggle) ||
                    ReferenceEquals(item, focusCameraOnPlayToggle) ||
                    ReferenceEquals(item, idleTimerToggle));
        }

        // ---------------------------------------------------------------
        // Descriptions
        // ---------------------------------------------------------------
        private string Describe(Selectable item)
        {
            // Known controls are checked by reference in a fixed order, and the first match
            // decides the text. Anything that is unmatched and is not a language button falls
            // through to GridNavigator.DescribeSelectable.
            if (item == closeButton)
            {
                return Localize(StringTable.NA());
            }

            Toggle tabToggle = item as Toggle;
            PageDragTab tab;

            // Tab toggles are matched through the lookup that was filled when the tabs were
            // gathered.
            if (tabToggle != null && pageTabByToggle.TryGetValue(tabToggle, out tab))
            {
                return DescribeTab(tabToggle, tab);
            }

            if (item == feedbackButton)
            {
                TMP_Text text = feedbackButton != null
                    ? feedbackButton.GetComponentInChildren<TMP_Text>(false)
                    : null;

                if (text == null || string.IsNullOrWhiteSpace(text.text))
                {
                    return Localize(StringTable.mm());
                }

                return text.text;
            }

            if (item == musicVolumeSlider)
            {
                // Volume is spoken as a percentage of the slider's range, as computed by
                // GetPercent.
                return string.Format(StringTable.eC(), Localize(StringTable.Na()), GetPercent(musicVolumeSlider));
            }

            if (item == effectVolumeSlider)
            {
                return string.Format(StringTable.eC(), Localize(StringTable.NB()), GetPercent(effectVolumeSlider));
            }

            if (item == timeSignificantActionsDropdown && timeSignificantActionsDropdown != null)
            {
                // A missing option list or an out-of-range value gives StringTable.R() instead of
                // indexing past the list.
                string value = timeSignificantActionsDropdown.options != null &&
                    timeSignificantActionsDropdown.value >= 0 &&
                    timeSignificantActionsDropdown.value < timeSignificantActionsDropdown.options.Count
                        ? timeSignificantActionsDropdown.options[timeSignificantActionsDropdown.value].text
                        : StringTable.R();
                return JoinParts(Localize(StringTable.Nb()), value);
            }

            if (item == idleTimerToggle)
            {
                return Localize(StringTable.NC()) + StringTable.d() + GetToggleLabel(idleTimerToggle);
            }

            if (item == cameraShakeToggle)
            {
                return Localize(StringTable.Nc()) + StringTable.d() + GetToggleLabel(cameraShakeToggle);
            }

            if (item == focusCameraOnPlayToggle)
            {
                return Localize(StringTable.ND()) + StringTable.d() + GetToggleLabel(focusCameraOnPlayToggle);
            }

            if (item == gameBoardAnimToggle)
            {
                return DescribeGameBoardAnim();
            }

            if (item == foilSelectorButton)
            {
                return DescribeFoilButton();
            }

            if (item == frontEndVfxToggle)
            {
                return DescribeFrontEndVfx();
            }

            if (item == cardBattleVfxToggle)
            {
                return DescribeCardBattleVfx();
            }

            LanguageSelectionButton languageButton = item.GetComponent<LanguageSelectionButton>();

            if (languageButton != null)
            {
                // The label comes from the localised locale key, else from the button's visible
                // text, else from its locale tag.
                string label = Localize(languageButton.localeLabel);

                if (string.IsNullOrWhiteSpace(label) || label == languageButton.localeLabel)
                {
                    TMP_Text text = item.GetComponentInChildren<TMP_Text>(false);
                    label = text != null && !string.IsNullOrWhiteSpace(text.text)
                        ? text.text
                        : languageButton.localeTag;
                }

                bool isCurrent = false;

                // Failing to read the current language leaves the button unmarked rather than
                // failing the description.
                try
                {
                    isCurrent = languageButton.localeTag == LocalizationManager.Instance?.GetCurrentLanguage();
                }
                catch
                {
                }

                if (!isCurrent)
                {
                    return label;
                }

                // Only the current language gets the extra suffix.
                return label + StringTable.Nd();
            }

            return GridNavigator.DescribeSelectable(item);
        }

        private string FindSectionLabel(LocText description)
        {
            // Looks for a heading for a battle-page row: at the description's parent and then its
            // grandparent, it returns the first non-blank LocText that is not one of the eight
            // known description or value texts. StringTable.R() is returned for a null
            // description, when nothing matches, or on an error.
            if (description == null)
            {
                return StringTable.R();
            }

            try
            {
                HashSet<LocText> known = new HashSet<LocText>();

                foreach (LocText text in new LocText[]
                {
                    gameBoardDescription,
                    gameBoardValue,
                    foilAnimationsDescription,
                    foilAnimationsValue,
                    frontEndVfxDescription,
                    frontEndVfxValue,
                    cardBattleVfxDescription,
                    cardBattleVfxValue,
                })
                {
                    if (text != null)
                    {
                        known.Add(text);
                    }
                }

                Transform parent = description.transform.parent;

                for (int depth = 0; depth < 2 && parent != null; depth++, parent = parent.parent)
                {
                    foreach (LocText candidate in parent.GetComponentsInChildren<LocText>(false))
                    {
                        if (candidate == null || known.Contains(candidate))
                        {
                            continue;
                        }

                        string label = GetLocText(candidate);

                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            return label;
                        }
                    }
                }
            }
            catch
            {
            }

            return StringTable.R();
        }

        private string DescribeGameBoardAnim()
        {
            try
            {
                // Speaks the section heading, the on/off label and the setting's description, read
                // from GameManager's accessibility settings. If those settings are missing or
                // throw, it falls back to the texts shown on screen. JoinParts drops empty parts
                // and case-insensitive repeats.
                AccessibilitySettings settings = ManagerSingleton<GameManager>.instance?.Accessibility;

                if (settings != null)
                {
                    bool enabled = settings.GameBoardAnim.Value;
                    return JoinParts(
                        FindSectionLabel(gameBoardDescription),
                        JoinParts(
                            Localize(BoolSettingBase.GetToggleLabel(enabled)),
                            Localize(GameBoardAnimSetting.GetDescription(enabled))
                        )
                    );
                }
            }
            catch
            {
            }

            return JoinParts(
                FindSectionLabel(gameBoardDescription),
                JoinParts(GetLocText(gameBoardValue), GetLocText(gameBoardDescription))
            );
        }

        private string DescribeFrontEndVfx()
        {
            try
            {
                // Follows the same pattern as DescribeGameBoardAnim, for the front-end effects
                // setting.
                AccessibilitySettings settings = ManagerSingleton<GameManager>.instance?.Accessibility;

                if (settings != null)
                {
                    bool enabled = settings.UseFrontEndVFX.Value;
                    return JoinParts(
                        FindSectionLabel(frontEndVfxDescription),
                        JoinParts(
                            Localize(BoolSettingBase.GetToggleLabel(enabled)),
                            Localize(UseFrontEndVFXBoolSetting.GetDescriptionForFrontEndVFX(enabled))
                        )
                    );
                }
            }
            catch
            {
            }

            return JoinParts(
                FindSectionLabel(frontEndVfxDescription),
                JoinParts(GetLocText(frontEndVfxValue), GetLocText(frontEndVfxDescription))
            );
        }

        private string DescribeCardBattleVfx()
        {
            try
            {
                // Follows the same pattern as DescribeGameBoardAnim, for the card battle effects
                // setting.
                AccessibilitySettings settings = ManagerSingleton<GameManager>.instance?.Accessibility;

                if (settings != null)
                {
                    bool enabled = settings.UseCardBattleVFX.Value;
                    return JoinParts(
                        FindSectionLabel(cardBattleVfxDescription),
                        JoinParts(
                            Localize(BoolSettingBase.GetToggleLabel(enabled)),
                            Localize(UseCardBattleVFXBoolSetting.GetDescriptionForCardBattleVFX(enabled))
                        )
                    );
                }
            }
            catch
            {
            }

            return JoinParts(
                FindSectionLabel(cardBattleVfxDescription),
                JoinParts(GetLocText(cardBattleVfxValue), GetLocText(cardBattleVfxDescription))
            );
        }

        private string DescribeFoilButton()
        {
            try
            {
                CardFoilAnimOption option;

                // Reads the option from the Selector, else from the GameManager settings. An
                // exception there, including one from a missing GameManager, is caught and leads
                // to the on-screen fallback below.
                if (foilSelector != null)
                {
                    option = foilSelector.GetValue<CardFoilAnimOption>();
                }
                else
                {
                    option = ManagerSingleton<GameManager>.instance.Accessibility.CardFoilAnim.Value;
                }

                // WithSuffix appends the same suffix that DescribeTab gives to an unavailable tab,
                // and only to a non-blank result.
                return WithSuffix(JoinParts(
                    FindSectionLabel(foilAnimationsDescription),
                    JoinParts(
                        Localize(option.ToString()),
                        Localize(CardFoilAnimSetting.GetDescription(option))
                    )
                ));
            }
            catch
            {
            }

            return WithSuffix(JoinParts(
                FindSectionLabel(foilAnimationsDescription),
                JoinParts(GetFoilValueText(), GetLocText(foilAnimationsDescription))
            ));
        }

        private static string DescribeTab(Toggle toggle, PageDragTab tab)
        {
            // The label comes from the tab's localisation ID, then from its LocText, then from the
            // raw ID. The state text depends on isOn.
            string id = tab.GetLocTextID();
            string label = Localize(id);

            if (string.IsNullOrWhiteSpace(label) || label == id)
            {
                label = GetLocText(GetField<LocText>(tab, StringTable.mZ()));
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                label = id;
            }

            string state = toggle.isOn ? StringTable.Km() : StringTable.ki();

            // Only a tab that is both off and not interactable gets the extra suffix, so the tab
            // that is on never gets it.
            if (!toggle.interactable && !toggle.isOn)
            {
                return label + StringTable.d() + state + StringTable.DV();
            }

            return label + StringTable.d() + state;
        }

        private string GetFoilValueText()
        {
            // Prefers the localised name of the selected option. An unresolved key or an error
            // falls back to the on-screen value text.
            if (foilSelector != null)
            {
                try
                {
                    CardFoilAnimOption option = foilSelector.GetValue<CardFoilAnimOption>();
                    string key = option.ToString();
                    string text = Localize(key);

                    if (!string.IsNullOrWhiteSpace(text) && text != key)
                    {
                        return text;
                    }
                }
                catch
                {
                }
            }

            return GetLocText(foilAnimationsValue);
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        private static string JoinParts(string first, string second)
        {
            // Trims both parts, treating null as StringTable.R(). It returns the other part when
            // one is empty, only the first when both match ignoring case, and otherwise both
            // joined by StringTable.d(). Example: ("Sound", "sound") gives "Sound", and (" On ",
            // "Fast") gives "On", the separator, then "Fast".
            first = first?.Trim() ?? StringTable.R();
            second = second?.Trim() ?? StringTable.R();

            if (first.Length == 0)
            {
                return second;
            }

            if (second.Length == 0 || string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
            {
                return first;
            }

            return first + StringTable.d() + second;
        }

        private static string GetLocText(LocText text)
        {
            if (text == null)
            {
                return StringTable.R();
            }

            try
            {
                // Prefers the text currently shown. If that is blank, it localises the resource
                // ID, which Localize returns unchanged when it cannot resolve it. Errors give
                // StringTable.R().
                string current = text.CurrentText;

                if (!string.IsNullOrWhiteSpace(current))
                {
                    return current;
                }

                return Localize(text.resourceId);
            }
            catch
            {
                return StringTable.R();
            }
        }

        private static int GetPercent(Slider slider)
        {
            // InverseLerp maps the value into 0 to 1 of the slider's range, clamped. For a 0 to 2
            // range with value 1.5 it gives 0.75, which is spoken as 75. A zero-width range gives
            // 0.
            return Mathf.RoundToInt(Mathf.InverseLerp(slider.minValue, slider.maxValue, slider.value) * 100f);
        }

        private static string WithSuffix(string text)
        {
            // Blank text is returned unchanged, so the suffix is never spoken on its own.
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text + StringTable.DV();
            }

            return text;
        }

        private static string GetToggleLabel(Toggle toggle)
        {
            return Localize(BoolSettingBase.GetToggleLabel(toggle.isOn));
        }

        private static bool IsUsable(Selectable item)
        {
            return item != null && item.isActiveAndEnabled;
        }

        private static string Localize(string id)
        {
            // Null or empty IDs give StringTable.R(). Otherwise the localised text is returned
            // when it is non-blank and lacks a marker substring. In every other case, including a
            // missing manager or an exception, the ID itself is returned, and callers compare the
            // result with the ID to tell whether localisation worked.
            if (string.IsNullOrEmpty(id))
            {
                return StringTable.R();
            }

            try
            {
                string text = LocalizationManager.Instance?.GetString(id);

                if (!string.IsNullOrWhiteSpace(text) && !text.Contains(StringTable.a()))
                {
                    return text;
                }
            }
            catch
            {
            }

            return id;
        }

        private static T GetField<T>(object source, string fieldName) where T : class
        {
            // Walks from the runtime type up through its base types, so private fields declared on
            // a base class are found, and the first declaring type wins. The result is null when
            // the field is missing or holds another type. source must not be null, because GetType
            // is called on it.
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(
                    fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                );

                if (field != null)
                {
                    return field.GetValue(source) as T;
                }
            }

            return null;
        }

        private static T GetField<T>(object source, string fieldName, T fallback) where T : struct
        {
            // This struct variant keeps climbing past levels where the field is absent or holds
            // another type. It returns fallback when no level matches.
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                object value = type.GetField(
                    fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                )?.GetValue(source);

                if (value is T)
                {
                    return (T)value;
                }
            }

            return fallback;
        }

        // Sort key for reading order: rows from top to bottom, then left to right.
        private static float GetReadingOrder(Transform transform)
        {
            Vector3 position = transform.position;
            // y is weighted by 10000 so that a vertical difference outweighs x. For example,
            // (x=50, y=200) gives -1,999,950 and (x=900, y=100) gives -999,100, so the higher item
            // sorts first.
            return -position.y * 10000f + position.x;
        }
    }
}
