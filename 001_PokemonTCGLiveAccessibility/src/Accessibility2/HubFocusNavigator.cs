/*
 * Gives keyboard navigation over the hub play screen by grouping its buttons and toggles into a
 * vertical stack of IGridNavigator rows: top navigation, mode tabs, one content row, then the
 * items under an excluded root. Install creates the single instance and hooks two
 * HUBPlayScreenController methods with Harmony postfixes, which push this target onto the
 * ScreenManager when the screen activates and remove it when it deactivates. The public Activate,
 * Focus, Enter, Exit and Reset methods build the rows and handle input. Reset reads keys from
 * Input, moves between rows with Tab and the arrow keys, and rebuilds the rows whenever a
 * container signature of active tab, classroom list state and active buttons changes. While
 * FtueState reports FtueIsRunning, the rows collapse to the single focused element, and a
 * coroutine delays the opening announcement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.Coroutines;
using TPCI.UI.MenuCarousel;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Only one instance is meant to be live: the constructor overwrites the static instance that
    /// the static Harmony postfixes read.
    /// </summary>
    internal sealed class HubFocusNavigator : INamedTarget
    {
        /// <summary>
        /// Raw GameplayType values compared with the static HUBGameModeController.gameplayType. The
        /// first picks carousel ordering in PopulateNormalPopupMenu, the second drives
        /// LearnModeSelected, and the third makes BuildMenus try a BuyInNavigator.
        /// </summary>
        private const MatchLogic.GameplayType CarouselGameplayType = (MatchLogic.GameplayType)2;
        private const MatchLogic.GameplayType LearnGameplayType = (MatchLogic.GameplayType)7;
        private const MatchLogic.GameplayType BuyInGameplayType = (MatchLogic.GameplayType)9;

        /// <summary>
        /// Set by the constructor; the static postfixes read it and do nothing while it is null.
        /// </summary>
        private static HubFocusNavigator? instance;

        /// <summary>
        /// Rows in top-to-bottom order. currentMenu indexes into this list, while modeListIndex and
        /// fuseDepositMenuIndex mark two special rows. BuildMenus and BuildFtueMenu clear and
        /// refill it.
        /// </summary>
        private readonly List<IGridNavigator> menus = new List<IGridNavigator>();
        private readonly ScreenManager menuManager;
        /// <summary>
        /// -1 means no row. Activate always resets it to GetDefaultMenuIndex, Focus does so only
        /// when it is out of range, and RebuildMenus keeps the old value clamped to the new row
        /// count.
        /// </summary>
        private int currentMenu = -1;
        private HUBPlayScreenController? screenController;
        /// <summary>
        /// True while this target is pushed on the ScreenManager; the postfixes check it so that
        /// Push and Remove each happen once per open screen.
        /// </summary>
        private bool containerOpen;
        private ClassroomListNavigator? learnModeMenu;
        private BuyInNavigator? fuseDepositMenu;
        /// <summary>
        /// Pending request to jump into the content row. It is set after Down on the mode tabs in
        /// learn mode or after Enter submits a tab, consumed by TryJumpToContent, and cleared by
        /// any other row move.
        /// </summary>
        private bool announcedInitially;
        /// <summary>
        /// Last value of GetContainerSignature; Reset rebuilds the rows when the live value differs
        /// from it.
        /// </summary>
        private string lastContainerSignature = string.Empty;
        /// <summary>
        /// Mode tabs found by the last build, kept so that GetContainerSignature can see which tab
        /// toggle is on.
        /// </summary>
        private PageDragTab[]? modeTabs;
        /// <summary>
        /// Set on the first AnnounceOpen and never cleared, so only that first call passes Name to
        /// Speech.A.
        /// </summary>
        private bool openAnnounced;
        /// <summary>
        /// Row-size signature and item index saved by Enter. Focus compares them with the rebuilt
        /// rows to choose between RestoreSelection and AnnounceOpen.
        /// </summary>
        private string restoredToken = string.Empty;
        private int restoredStep = -1;
        /// <summary>
        /// FtueState.FocusedElement as it was at the last BuildFtueMenu; OnFocusedElementChanged
        /// ignores events that report this same element.
        /// </summary>
        private Selectable? ftueSavedFocus;
        private bool focusChangedSubscribed;
        /// <summary>
        /// The running WatchFtue coroutine, or null. WatchFtue clears it itself when it ends, so
        /// StopFtueWatch never stops a finished coroutine.
        /// </summary>
        private Coroutine? ftueWatchCoroutine;
        /// <summary>
        /// Row index of the mode tabs, or -1 when no active tab was found.
        /// </summary>
        private int modeListIndex = -1;
        /// <summary>
        /// Row index of the content row that Enter and TryJumpToContent jump to: the classroom
        /// list, the buy-in menu or the popup menu, whichever BuildMenus added. It is -1 when none
        /// was added.
        /// </summary>
        private int fuseDepositMenuIndex = -1;

        /// <summary>
        /// True when the static gameplay type equals the learn value; IsContentMenuReady uses it to
        /// decide whether the classroom list must be showing or hidden.
        /// </summary>
        private static bool LearnModeSelected
        {
            get { return HUBGameModeController.gameplayType == LearnGameplayType; }
        }

        public string Name { get { return StringTable.hs(); } }

        /// <summary>
        /// Creates the instance before patching, so the postfixes find it. If the activate method
        /// cannot be found, an error is logged and neither patch is applied; a missing deactivate
        /// method only skips that one patch. Both postfix handlers are looked up on this class by
        /// name.
        /// </summary>
        public static void Install(Harmony harmony, ScreenManager m)
        {
            new HubFocusNavigator(m);
            MethodInfo? activateMethod = AccessTools.Method(typeof(HUBPlayScreenController), StringTable.dh());
            if (activateMethod == null)
            {
                FileLogger.LogError(StringTable.lx());
                return;
            }
            harmony.Patch(activateMethod, null, new HarmonyMethod(AccessTools.Method(typeof(HubFocusNavigator), StringTable.IA())));
            MethodInfo? deactivateMethod = AccessTools.Method(typeof(HUBPlayScreenController), StringTable.Jy());
            if (deactivateMethod != null)
            {
                harmony.Patch(deactivateMethod, null, new HarmonyMethod(AccessTools.Method(typeof(HubFocusNavigator), StringTable.Dq())));
            }

            FileLogger.Log(StringTable.lY());
        }

        /// <summary>
        /// Subscribes to the static ClassroomListNavigator.LevelChanged event. The handler
        /// therefore also runs while the screen is closed, which is why it checks containerOpen
        /// itself.
        /// </summary>
        public HubFocusNavigator(ScreenManager m)
        {
            menuManager = m;
            instance = this;

            ClassroomListNavigator.LevelChanged += new Action(this.OnLearnModeLevelChanged);
        }

        /// <summary>
        /// Runs after the patched activate method. The controller reference is always updated, but
        /// the target is pushed only when it is not already open, so a repeated activation does not
        /// stack a second copy.
        /// </summary>
        private static void Activate_Postfix(HUBPlayScreenController __instance)
        {
            if (instance == null) return;
            instance.screenController = __instance;
            if (!instance.containerOpen)
            {
                instance.containerOpen = true;
                instance.menuManager.Push(instance);
            }
        }

        /// <summary>
        /// Ignores deactivation of any controller other than the one last recorded, so a stale
        /// controller closing cannot remove the navigator from a newer screen.
        /// </summary>
        private static void Deactivate_Postfix(HUBPlayScreenController __instance)
        {
            if (instance == null || instance.screenController != __instance) return;
            if (!instance.containerOpen) return;
            instance.containerOpen = false;
            instance.menuManager.Remove(instance);
            instance.screenController = null;
        }

        /// <summary>
        /// When FtueIsRunning and the focused element is active, that element alone becomes a row
        /// and nothing more happens here. Otherwise the full rows are built and the default row is
        /// focused through FocusCurrentMenu. The opening is then announced at once or, during
        /// FtueIsRunning, later by WatchFtue.
        /// </summary>
        public void Activate()
        {
            SubscribeFocusChanged();
            if (FtueState.FtueIsRunning)
            {
                Selectable focusedElement = FtueState.FocusedElement;
                if ((object)focusedElement != null && focusedElement.isActiveAndEnabled)
                {
                    BuildFtueMenu();
                    return;
                }
            }
            BuildMenus();
            if (menus.Count != 0)
            {
                currentMenu = GetDefaultMenuIndex();
                FocusCurrentMenu(componentAlreadyAnnounced: false, preferBottomRow: true);
                if (FtueState.FtueIsRunning)
                {
                    StartFtueWatch();
                }
                else
                {
                    AnnounceOpen();
                }
            }
        }

        /// <summary>
        /// Sends the mode-tab row through FocusModeList so that the tab which is on gets focus;
        /// other rows get MoveHorizontal. An out-of-range currentMenu does nothing.
        /// </summary>
        private void FocusCurrentMenu(bool componentAlreadyAnnounced, bool preferBottomRow)
        {
            if (currentMenu == modeListIndex)
            {
                FocusModeList(componentAlreadyAnnounced, preferBottomRow);
            }
            else if (currentMenu >= 0 && currentMenu < menus.Count)
            {
                menus[currentMenu].MoveHorizontal(componentAlreadyAnnounced, preferBottomRow);
            }
        }

        /// <summary>
        /// Works like Activate but keeps a valid currentMenu. After rebuilding, the row sizes are
        /// compared with the signature Enter saved. For example, rows of 3, 4 and 6 items both
        /// before and after count as the same layout, so RestoreSelection puts the cursor back on
        /// the saved item instead of announcing the screen again.
        /// </summary>
        public void Focus()
        {
            if (FtueState.FtueIsRunning)
            {
                Selectable focusedElement = FtueState.FocusedElement;
                if ((object)focusedElement != null && focusedElement.isActiveAndEnabled)
                {
                    BuildFtueMenu();
                    return;
                }
            }

            BuildMenus();
            if (menus.Count == 0) return;
            if (currentMenu < 0 || currentMenu >= menus.Count)
            {
                currentMenu = GetDefaultMenuIndex();
            }
            menus[currentMenu].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                StartFtueWatch();
            }
            else if (GetMenuSignature() != restoredToken)
            {
                AnnounceOpen();
            }
            else
            {
                RestoreSelection();
            }
        }

        /// <summary>
        /// Stops the watch coroutine and remembers the row sizes and the item index in the current
        /// row for the next Focus. -1 is stored as the index when no row is valid.
        /// </summary>
        public void Enter()
        {
            StopFtueWatch();
            restoredToken = GetMenuSignature();
            restoredStep = ((menus.Count > 0 && currentMenu >= 0 && currentMenu < menus.Count) ? menus[currentMenu].Index : (-1));
        }

        /// <summary>
        /// Only a GridNavigator can be put back on an item by index. A saved step outside its
        /// Count, or a row of another type, falls back to MoveVertical.
        /// </summary>
        private void RestoreSelection()
        {
            IGridNavigator menu = menus[currentMenu];
            GridNavigator? standardMenu = menu as GridNavigator;
            if (standardMenu != null && restoredStep >= 0 && restoredStep < standardMenu.Count)
            {
                standardMenu.SelectItemAt(restoredStep, false, true);
            }
            else
            {
                menu.MoveVertical(false, true);
            }
        }

        /// <summary>
        /// With rows present, Exit re-runs AnnounceOpen; with no rows it does nothing.
        /// </summary>
        public void Exit()
        {
            if (menus.Count != 0)
            {
                AnnounceOpen();
            }
        }

        /// <summary>
        /// Without a screen controller a fixed string is returned. Otherwise the format receives
        /// the row index, the item index and the row-size signature, with -1 as the item index when
        /// there are no rows.
        /// </summary>
        public string GetDescription()
        {
            if (screenController == null)
            {
                return StringTable.ly();
            }

            int itemIndex = ((menus.Count > 0 && currentMenu >= 0) ? menus[currentMenu].Index : (-1));
            return string.Format(StringTable.lZ(), currentMenu, itemIndex, GetMenuSignature());
        }

        /// <summary>
        /// The order of checks matters. A lost screen controller closes the target first, and while
        /// the application window lacks focus no key is handled. Outside FtueIsRunning, a changed
        /// container signature or a pending content jump ends the call before any key is read. Only
        /// after that are Tab, Up, Down and Enter checked, and every other case falls through to
        /// the current row.
        /// </summary>
        public void Reset()
        {
            // Screen controller gone: mark the target closed and remove it from the ScreenManager.
            if (screenController == null)
            {
                containerOpen = false;
                menuManager.Remove(this);
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }

            if (!FtueState.FtueIsRunning)
            {
                // Rebuilding returns at once, so a key pressed in the same frame is not applied to
                // the old rows. announcedInitially survives the rebuild, which lets a jump
                // requested before a tab change happen on a later call, once the new content row
                // is ready.
                string containerSignature = GetContainerSignature();
                if (containerSignature != lastContainerSignature)
                {
                    lastContainerSignature = containerSignature;
                    RebuildMenus();
                    return;
                }
                if (announcedInitially && TryJumpToContent())
                {
                    return;
                }
            }

            if (menus.Count == 0) return;

            // Tab cycles through the rows with wraparound, and Shift+Tab goes backwards. With 3
            // rows, Shift from row 0 gives (0 - 1 + 3) % 3 = 2, and no Shift from row 2 gives (2 +
            // 1 + 3) % 3 = 0. With a single row the selection stays put, but the key is still
            // consumed.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                announcedInitially = false;
                if (menus.Count > 1)
                {
                    bool shiftHeld = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                    currentMenu = (currentMenu + ((!shiftHeld) ? 1 : (-1)) + menus.Count) % menus.Count;
                    menus[currentMenu].MoveHorizontal(true, true);
                }
                return;
            }

            IGridNavigator menu = menus[currentMenu];
            // Up from the top row of any row but the first moves to the row above and keeps the
            // column. If the row above is the mode tabs, the tab that is on gets focus instead.
            if (Input.GetKeyDown(KeyCode.UpArrow) && currentMenu > 0 && menu.IsAtTopRow)
            {
                announcedInitially = false;
                int currentColumn = menu.CurrentColumn;
                currentMenu--;
                if (currentMenu == modeListIndex)
                {
                    FocusModeList(true, true);
                }
                else
                {
                    menus[currentMenu].MoveToColumn(currentColumn, true, true);
                }
                return;
            }
            // In learn mode the content row is the classroom list, which is not showing yet at
            // this point. Down from the bottom of the mode tabs only sets the pending flag, and
            // TryJumpToContent moves down once the list shows and the mode animation is idle.
            if (Input.GetKeyDown(KeyCode.DownArrow) && menu.IsAtBottomRow
                && currentMenu == modeListIndex && LearnModeSelected && !ClassroomListNavigator.IsShowing)
            {
                announcedInitially = true;
                return;
            }

            // Down from the bottom row of any row but the last moves to the next row, passing the
            // current column to MoveToRow.
            if (Input.GetKeyDown(KeyCode.DownArrow) && currentMenu < menus.Count - 1 && menu.IsAtBottomRow)
            {
                announcedInitially = false;
                int currentColumn = menu.CurrentColumn;
                currentMenu++;
                menus[currentMenu].MoveToRow(currentColumn, true, true);
                return;
            }

            // Enter on the mode tabs works in one of two ways. If the focused tab is already on
            // and the content row is ready, focus moves straight to the content row. Otherwise the
            // tab is submitted and the pending flag is set, so a later Reset jumps down once the
            // new content is built and the animation has settled.
            bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (currentMenu == modeListIndex & enterPressed)
            {
                GridNavigator? standardMenu = menu as GridNavigator;
                if (standardMenu != null)
                {
                    Toggle? toggle = standardMenu.Current as Toggle;
                    if (toggle != null && toggle.isOn && IsContentMenuReady() && IsModeAnimationIdle())
                    {
                        announcedInitially = false;
                        // IsContentMenuReady has already checked that this index lies within
                        // menus.
                        currentMenu = fuseDepositMenuIndex;
                        menus[currentMenu].MoveToRow(-1, true, true);
                        return;
                    }
                    standardMenu.SubmitCurrent(false);
                    announcedInitially = true;
                    return;
                }
            }

            // Every call that gets this far hands the frame to the current row's ResetPosition.
            menu.ResetPosition();
        }

        /// <summary>
        /// The first call passes Name to Speech.A and focuses the current row with
        /// componentAlreadyAnnounced true; later calls only re-enter the current row through
        /// MoveVertical.
        /// </summary>
        private void AnnounceOpen()
        {
            if (menus.Count == 0)
            {
                return;
            }

            if (!openAnnounced)
            {
                menuManager.Speech.A(Name, true);
                FocusCurrentMenu(componentAlreadyAnnounced: true, preferBottomRow: false);
                openAnnounced = true;
            }
            else
            {
                menus[currentMenu].MoveVertical(true, true);
            }
        }

        /// <summary>
        /// Joins the item count of each row, for example counts 3, 4 and 6 with separators. Which
        /// items the rows hold is ignored, so rows with equal counts but different items compare
        /// equal.
        /// </summary>
        private string GetMenuSignature()
        {
            return string.Join(StringTable.hQ(), menus.Select((IGridNavigator m) => m.Count));
        }

        /// <summary>
        /// Rebuilds every row from the live UI in a fixed order: top navigation buttons, mode tabs,
        /// one content row, then the items under the excluded root. containerModeListItems collects
        /// each item already placed, so later rows skip it. All indices and content navigators are
        /// reset first, so a build without a screen controller leaves no rows.
        /// </summary>
        private void BuildMenus()
        {
            menus.Clear();
            modeListIndex = -1;
            fuseDepositMenuIndex = -1;
            learnModeMenu = null;
            fuseDepositMenu = null;
            if (screenController == null)
            {
                // The signature is stored even here, so it matches the state the empty rows were
                // built from.
                lastContainerSignature = GetContainerSignature();
                return;
            }
            HUBGameModeController? gameModeController = GetComponentInParentField<HUBGameModeController>(screenController, StringTable.lz());
            // Only active tabs are collected, because false excludes inactive children.
            modeTabs = ((gameModeController != null)
                ? gameModeController!.GetComponentsInChildren<PageDragTab>(false)
                : null);
            HashSet<Selectable> containerModeListItems = new HashSet<Selectable>();
            List<Selectable> candidates = new List<Selectable>();
            // Top row: each active, interactable nav group button from the top controller's list,
            // plus the settings button, sorted by screen position and labelled by
            // SelectableLabelResolver.GetNavGroupLabel.
            HUBTopController_L topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                List<PersistentNavButtonGroup>? navGroups = GetComponentInParentField<List<PersistentNavButtonGroup>>(topController, StringTable.aS());
                if (navGroups != null)
                {
                    foreach (PersistentNavButtonGroup navGroup in navGroups)
                    {
                        Button? button = ((navGroup != null) ? GetComponentInParentField<Button>(navGroup, StringTable.Kg()) : null);
                        if (button != null && button!.isActiveAndEnabled && button.IsInteractable())
                        {
                            candidates.Add(button);
                        }
                    }
                }

                Transform? settingsTransform = GetComponentInParentField<Transform>(topController, StringTable.KH());
                Button? settingsButton = ((settingsTransform != null) ? settingsTransform!.GetComponent<Button>() : null);
                if (settingsButton != null && settingsButton!.isActiveAndEnabled && settingsButton.IsInteractable())
                {
                    candidates.Add(settingsButton);
                }
            }

            if (candidates.Count > 0)
            {
                List<Selectable> topItems = candidates.OrderBy(delegate (Selectable s) { return GetScreenOrder(s.transform); }).ToList();
                foreach (Selectable topItem in topItems)
                {
                    containerModeListItems.Add(topItem);
                }

                AddMenu(topItems, SelectableLabelResolver.GetNavGroupLabel, radioToggleMode: false);
            }

            if (gameModeController != null)
            {
                // Tab toggles that are non-null and active, ordered by GetScreenOrder, go into a
                // radio-toggle row that carries a fixed group name.
                List<Selectable> modeTabItems = (from t in gameModeController!.GetComponentsInChildren<PageDragTab>(false).Select((PageDragTab t) => t.toggle).Where((Toggle t) => t != null && t.isActiveAndEnabled).Cast<Selectable>()
                                                 orderby GetScreenOrder(t.transform)
                                                 select t).ToList();
                foreach (Selectable modeTabItem in modeTabItems)
                {
                    containerModeListItems.Add(modeTabItem);
                }

                if (modeTabItems.Count > 0)
                {
                    AddMenu(modeTabItems, GetModeTabLabel, radioToggleMode: true, StringTable.MA());
                    modeListIndex = menus.Count - 1;
                }
            }

            // When the excluded object is active, its items are kept out of the content row and
            // later form a separate last row.
            Transform? excludedRoot = null;
            if (gameModeController != null)
            {
                GameObject? excludedObject = GetComponentInParentField<GameObject>(gameModeController!, StringTable.Ma());
                if (excludedObject != null && excludedObject!.activeInHierarchy)
                {
                    excludedRoot = excludedObject.transform;
                }
            }

            // Choosing the content row: the classroom list when it is showing in learn mode;
            // otherwise, in buy-in gameplay, a buy-in menu that has items; otherwise the popup
            // menu.
            if (ClassroomListNavigator.IsShowing && LearnModeSelected)
            {
                // The callback returns focus to the mode tabs after an item is chosen.
                learnModeMenu = new ClassroomListNavigator(menuManager.Speech, new Action(OnLearnModeItemChosen));
                menus.Add(learnModeMenu);
                fuseDepositMenuIndex = menus.Count - 1;
            }
            else
            {
                if (HUBGameModeController.gameplayType == BuyInGameplayType)
                {
                    BuyInNavigator buyInMenu = new BuyInNavigator(menuManager.Speech, new Action(OnBuyInChanged));
                    if (buyInMenu != null && buyInMenu.Count > 0)
                    {
                        fuseDepositMenu = buyInMenu;
                        menus.Add(buyInMenu);
                        fuseDepositMenuIndex = menus.Count - 1;
                    }
                    else
                    {
                        PopulateNormalPopupMenu(gameModeController, containerModeListItems, excludedRoot);
                    }
                }
                else
                {
                    PopulateNormalPopupMenu(gameModeController, containerModeListItems, excludedRoot);
                }
            }

            if (excludedRoot != null)
            {
                // Buttons and toggles under the excluded root that no earlier row already holds,
                // ordered by screen position.
                List<Selectable> excludedItems = (from s in excludedRoot!.GetComponentsInChildren<Selectable>(false)
                                                  where s is Button || s is Toggle
                                                  where s.isActiveAndEnabled
                                                  where !containerModeListItems.Contains(s)
                                                  orderby GetScreenOrder(s.transform)
                                                  select s).ToList();
                if (excludedItems.Count > 0)
                {
                    AddMenu(excludedItems, null, radioToggleMode: false);
                }
            }

            // Recorded after the build, so the next Reset sees no change until the UI changes.
            lastContainerSignature = GetContainerSignature();
        }

        /// <summary>
        /// Gathers buttons and toggles from the screen controller, the game mode controller, an
        /// active popup root and the ranked controller's button. It then drops nulls, duplicates,
        /// items already in other rows and items under the excluded root, and orders the rest by
        /// screen position. The added items join containerModeListItems so that the excluded-root
        /// row skips them. If nothing is left, no row is added and fuseDepositMenuIndex stays -1.
        /// </summary>
        private void PopulateNormalPopupMenu(HUBGameModeController? gameModeController, HashSet<Selectable> containerModeListItems, Transform? excludedRoot)
        {
            List<Selectable> popupCandidates = new List<Selectable>();
            popupCandidates.AddRange(screenController!.GetComponentsInChildren<Selectable>(false));
            if (gameModeController != null)
            {
                popupCandidates.AddRange(gameModeController!.GetComponentsInChildren<Selectable>(false));
            }
            GameObject? popupRoot = ((gameModeController != null) ? GetComponentInParentField<GameObject>(gameModeController!, StringTable.MB()) : null);
            if (popupRoot != null && popupRoot!.activeInHierarchy)
            {
                popupCandidates.AddRange(popupRoot.GetComponentsInChildren<Selectable>(false));
            }
            HUBRankedController rankedController = UnityEngine.Object.FindAnyObjectByType<HUBRankedController>();
            if (rankedController != null)
            {
                Button? rankedButton = GetComponentInParentField<Button>(rankedController, StringTable.Mb());
                if (rankedButton != null)
                {
                    popupCandidates.Add(rankedButton!);
                }
            }
            List<Selectable> popupItems = popupCandidates
                .Where((Selectable s) => s != null)
                .Distinct()
                .Where((Selectable s) => !containerModeListItems.Contains(s))
                .Where((Selectable s) => s is Button || s is Toggle)
                .Where((Selectable s) => s.isActiveAndEnabled)
                .Where((Selectable s) => excludedRoot == null || !s.transform.IsChildOf(excludedRoot))
                .OrderBy((Selectable s) => GetScreenOrder(s.transform))
                .ToList();
            if (popupItems.Count > 0)
            {
                foreach (Selectable popupItem in popupItems)
                {
                    containerModeListItems.Add(popupItem);
                }
                // Carousel gameplay: items excluded by name drop out, and items whose name holds
                // StringTable.MF() go last. The rest sort left to right by world x, and the row
                // uses horizontal navigation with carousel labels. Example: items at x = 300 and
                // -200 plus a marked one at -500 come out as -200, 300, then the marked one.
                if (HUBGameModeController.gameplayType == CarouselGameplayType)
                {
                    List<Selectable> carouselItems = popupItems
                        .Where((Selectable s) => !IsExcludedByName(s))
                        .OrderBy((Selectable s) => s.gameObject.name.IndexOf(StringTable.MF(), StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                        .ThenBy((Selectable s) => s.transform.position.x)
                        .ToList();
                    AddMenu(carouselItems, GetCarouselLabel, radioToggleMode: false, null, groupStartAtFirst: true);
                }
                else
                {
                    AddMenu(popupItems, null, radioToggleMode: false);
                }
                fuseDepositMenuIndex = menus.Count - 1;
            }
        }

        /// <summary>
        /// Replaces all rows with a single row holding FtueState.FocusedElement, treated as a radio
        /// toggle when it is a Toggle. Any running watch is stopped first. If the element is
        /// missing or inactive, no row is left and currentMenu stays -1.
        /// </summary>
        private void BuildFtueMenu()
        {
            StopFtueWatch();
            menus.Clear();
            currentMenu = -1;
            modeListIndex = -1;
            fuseDepositMenuIndex = -1;
            learnModeMenu = null;
            fuseDepositMenu = null;
            HUBGameModeController? gameModeController = ((screenController != null)
                ? GetComponentInParentField<HUBGameModeController>(screenController!, StringTable.lz())
                : null);
            modeTabs = ((gameModeController != null)
                ? gameModeController!.GetComponentsInChildren<PageDragTab>(false)
                : null);
            // The signature is cleared so that the first Reset after the tutorial ends rebuilds the
            // full menus.
            lastContainerSignature = string.Empty;
            Selectable? focusedElement = FtueState.FocusedElement;
            ftueSavedFocus = focusedElement;
            if (focusedElement == null || !focusedElement!.isActiveAndEnabled)
            {
                return;
            }
            List<Selectable> items = new List<Selectable> { focusedElement };
            AddMenu(items, null, focusedElement is Toggle, null);
            currentMenu = 0;
            menus[0].MoveHorizontal(true, true);
        }

        /// <summary>
        /// Prefers the mode tabs, then the content row, then row 0. Each index is checked against
        /// the current rows, because BuildMenus leaves it at -1 when that row was not found.
        /// </summary>
        private int GetDefaultMenuIndex()
        {
            if (modeListIndex >= 0 && modeListIndex < menus.Count)
            {
                return modeListIndex;
            }
            if (fuseDepositMenuIndex >= 0 && fuseDepositMenuIndex < menus.Count)
            {
                return fuseDepositMenuIndex;
            }
            return 0;
        }

        /// <summary>
        /// Combines three parts with separators: the name of the first mode tab whose toggle is on
        /// (or a default), whether the classroom list is showing, and GetButtonSignature. A change
        /// in any part makes Reset rebuild.
        /// </summary>
        private string GetContainerSignature()
        {
            string activeTabName = StringTable.K();
            if (modeTabs != null)
            {
                foreach (PageDragTab tab in modeTabs)
                {
                    if (tab != null && tab.toggle != null && tab.toggle.isOn)
                    {
                        activeTabName = tab.gameObject.name;
                        break;
                    }
                }
            }
            return activeTabName + StringTable.MC() + (ClassroomListNavigator.IsShowing ? StringTable.Mc() : StringTable.KQ()) + StringTable.MC() + GetButtonSignature();
        }

        /// <summary>
        /// Counts the active buttons and toggles under the screen controller and the game mode
        /// controller and XORs their object-name hashes. XOR ignores order, and two active items
        /// with the same name cancel each other's hash, which leaves only the count to show that
        /// change. Example: hashes 5 and 3 give count 2 and hash 5 ^ 3 = 6.
        /// </summary>
        private string GetButtonSignature()
        {
            if (screenController == null)
            {
                return StringTable.R();
            }

            int buttonCount = 0;
            int nameHash = 0;

            void Accumulate(Component? component)
            {
                if (component == null)
                {
                    return;
                }
                foreach (Selectable selectable in component!.GetComponentsInChildren<Selectable>(false))
                {
                    if (selectable is Button || selectable is Toggle)
                    {
                        if (selectable.isActiveAndEnabled)
                        {
                            buttonCount++;
                            nameHash ^= selectable.gameObject.name.GetHashCode();
                        }
                    }
                }
            }

            Accumulate(screenController);
            Accumulate(GetComponentInParentField<HUBGameModeController>(screenController!, StringTable.lz()));
            return buttonCount.ToString() + StringTable.hp() + nameHash.ToString();
        }

        /// <summary>
        /// The content row counts as ready when its index is valid and the classroom list's
        /// visibility matches the mode: shown in learn mode, hidden otherwise. A jump therefore
        /// never lands on a list left over from the other mode.
        /// </summary>
        private bool IsContentMenuReady()
        {
            if (fuseDepositMenuIndex < 0 || fuseDepositMenuIndex >= menus.Count)
            {
                return false;
            }
            if (LearnModeSelected)
            {
                return ClassroomListNavigator.IsShowing;
            }
            return !ClassroomListNavigator.IsShowing;
        }

        /// <summary>
        /// Keeps the previous row number where possible, clamped to the new row count: a previous
        /// row 3 with 2 new rows becomes row 1. With no previous row, the default index is used.
        /// </summary>
        private void RebuildMenus()
        {
            int previousMenu = currentMenu;
            BuildMenus();
            if (menus.Count == 0)
            {
                currentMenu = -1;
                return;
            }
            currentMenu = Mathf.Clamp((previousMenu < 0) ? GetDefaultMenuIndex() : previousMenu, 0, menus.Count - 1);
            if (currentMenu == modeListIndex)
            {
                FocusModeList(false, true);
            }
            else
            {
                menus[currentMenu].MoveVertical(false, true);
            }
        }

        /// <summary>
        /// Consumes the pending flag only when the content row is ready and the mode animation is
        /// idle. Until then it returns false, and Reset goes on handling keys as usual.
        /// </summary>
        private bool TryJumpToContent()
        {
            if (!announcedInitially || !IsContentMenuReady() || !IsModeAnimationIdle())
            {
                return false;
            }
            if (fuseDepositMenuIndex < 0 || fuseDepositMenuIndex >= menus.Count)
            {
                return false;
            }
            announcedInitially = false;
            currentMenu = fuseDepositMenuIndex;
            menus[currentMenu].MoveToRow(-1, true, true);
            return true;
        }

        /// <summary>
        /// A missing controller or animator, or a disabled animator, counts as idle. Otherwise
        /// layer 0 must be neither in the state named by StringTable.Md() nor in a transition.
        /// </summary>
        private bool IsModeAnimationIdle()
        {
            HUBGameModeController? gameModeController = ((screenController != null) ? GetComponentInParentField<HUBGameModeController>(screenController!, StringTable.lz()) : null);
            if (gameModeController == null)
            {
                return true;
            }
            Animator? modeAnimator = GetComponentInParentField<Animator>(gameModeController!, StringTable.MD());
            if (modeAnimator == null || !modeAnimator!.isActiveAndEnabled)
            {
                return true;
            }
            return !modeAnimator.GetCurrentAnimatorStateInfo(0).IsName(StringTable.Md()) && !modeAnimator.IsInTransition(0);
        }

        /// <summary>
        /// Selects the tab whose toggle is on, so focus lands on the current mode. With no toggle
        /// on, or with a row that is not a GridNavigator, it falls back to MoveHorizontal.
        /// </summary>
        private void FocusModeList(bool speakGroupName, bool cancel = true)
        {
            if (modeListIndex < 0 || modeListIndex >= menus.Count)
            {
                return;
            }
            GridNavigator? menu = menus[modeListIndex] as GridNavigator;
            if (menu == null)
            {
                menus[modeListIndex].MoveHorizontal(speakGroupName, cancel);
                return;
            }
            for (int i = 0; i < menu.Items.Count; i++)
            {
                Toggle? toggle = menu.Items[i] as Toggle;
                if ((object?)toggle != null && toggle.isOn)
                {
                    menu.SelectItemAt(i, speakGroupName, cancel);
                    return;
                }
            }
            menu.MoveHorizontal(speakGroupName, cancel);
        }

        /// <summary>
        /// Callback from the classroom list: returns to the mode tabs with speakGroupName true. It
        /// is ignored when there is no mode-tab row.
        /// </summary>
        private void OnLearnModeItemChosen()
        {
            if (modeListIndex < 0 || modeListIndex >= menus.Count)
            {
                return;
            }
            currentMenu = modeListIndex;
            FocusModeList(true, true);
        }

        /// <summary>
        /// Same as the classroom list callback, but raised by the buy-in menu.
        /// </summary>
        private void OnBuyInChanged()
        {
            if (modeListIndex < 0 || modeListIndex >= menus.Count)
            {
                return;
            }
            currentMenu = modeListIndex;
            FocusModeList(true, true);
        }

        /// <summary>
        /// Sends the classroom list back to its top only while the screen is open and that list is
        /// the current row; level changes at other times are ignored.
        /// </summary>
        private void OnLearnModeLevelChanged()
        {
            if (!containerOpen || learnModeMenu == null)
            {
                return;
            }
            if (currentMenu >= 0 && currentMenu < menus.Count && (object)menus[currentMenu] == learnModeMenu)
            {
                learnModeMenu.ResetToTop();
            }
        }

        /// <summary>
        /// Each row is a GridNavigator with AllowTab off, since Reset handles Tab between rows, and
        /// with OnBack set to dismiss the hub menu. The log line lists at most 20 object names: for
        /// 25 items it lists 20 and notes 5 more.
        /// </summary>
        private void AddMenu(List<Selectable> items, GridNavigator.LabelResolver? itemNameProvider = null, bool radioToggleMode = false, string? groupName = null, bool groupStartAtFirst = false)
        {
            GridNavigator menu = new GridNavigator(menuManager.Speech)
            {
                AllowTab = false,
                RadioToggleMode = radioToggleMode,
                GroupName = groupName
            };
            menu.SetItems(items, itemNameProvider);
            if (groupStartAtFirst)
            {
                menu.UseHorizontalNavigation();
            }

            menu.OnBack = OnBackRequested;
            menus.Add(menu);
            string itemNames = string.Join(StringTable.d(), from s in items.Take(20)
                                                            select (s != null) ? s.gameObject.name : StringTable.Mz());
            string moreNote = ((items.Count > 20) ? string.Format(StringTable.lw(), items.Count - 20) : string.Empty);
            FileLogger.Log(string.Format(StringTable.ME(), menus.Count, items.Count, itemNames, moreNote));
        }

        /// <summary>
        /// True when the object name contains StringTable.Me(), ignoring case; such items are left
        /// out of the carousel row.
        /// </summary>
        private static bool IsExcludedByName(Selectable target)
        {
            return target.gameObject.name.IndexOf(StringTable.Me(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Items whose name holds StringTable.MF() get a fixed label. The others use
        /// GridNavigator.GetLabel, with a suffix added when their carousel element's GameMode
        /// matches the current one.
        /// </summary>
        private static string GetCarouselLabel(Selectable target)
        {
            if (target.gameObject.name.IndexOf(StringTable.MF(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StringTable.Mf();
            }
            string label = GridNavigator.GetLabel(target);
            MenuCarouselElementUi carouselElement = target.GetComponentInParent<MenuCarouselElementUi>();
            if (carouselElement != null && carouselElement.GameMode == HUBGameModeController.gameMode)
            {
                label += StringTable.BM();
            }
            return label;
        }

        /// <summary>
        /// The label comes from the tab's localization ID when the lookup gives non-blank text
        /// without StringTable.a() in it, else from its first active TMP text, else from the object
        /// name. The on or off state is appended after a separator, and an extra suffix is added
        /// only when the toggle is both off and not interactable.
        /// </summary>
        private static string GetModeTabLabel(Selectable target)
        {
            string? label = null;
            PageDragTab tab = target.GetComponent<PageDragTab>();
            if (tab != null)
            {
                string locTextID = tab.GetLocTextID();
                if (!string.IsNullOrEmpty(locTextID))
                {
                    string? localized = TPCI.Localization.LocalizationManager.Instance?.GetString(locTextID);
                    if (!string.IsNullOrWhiteSpace(localized) && !localized!.Contains(StringTable.a()))
                    {
                        label = localized;
                    }
                }
            }
            if (string.IsNullOrEmpty(label))
            {
                TMP_Text tabText = target.GetComponentInChildren<TMP_Text>(false);
                label = ((!(tabText != null) || string.IsNullOrEmpty(tabText.text)) ? target.gameObject.name : tabText.text);
            }
            Toggle? toggle = target as Toggle;
            bool isOn = (((object?)toggle != null) && toggle!.isOn);
            string state = (isOn ? StringTable.Km() : StringTable.ki());
            if (!(target.interactable | isOn))
            {
                return label + StringTable.d() + state + StringTable.DV();
            }
            return label + StringTable.d() + state;
        }

        /// <summary>
        /// The flag keeps the handler from being added twice across repeated Activate calls.
        /// </summary>
        private void SubscribeFocusChanged()
        {
            if (!focusChangedSubscribed)
            {
                FtueState.FocusedElementChanged += new Action(this.OnFocusedElementChanged);
                focusChangedSubscribed = true;
            }
        }

        /// <summary>
        /// Ignores events while the screen is closed, or when the focused element is the one
        /// BuildMenus' single-row variant last used. While FtueIsRunning, a new element rebuilds
        /// the single row around it.
        /// </summary>
        private void OnFocusedElementChanged()
        {
            if (!containerOpen || screenController == null || FtueState.FocusedElement == ftueSavedFocus)
            {
                return;
            }
            if (FtueState.FtueIsRunning)
            {
                BuildFtueMenu();
            }
        }

        /// <summary>
        /// Stops any earlier watch first, so at most one WatchFtue runs at a time.
        /// </summary>
        private void StartFtueWatch()
        {
            StopFtueWatch();
            ftueWatchCoroutine = AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(WatchFtue());
        }

        private void StopFtueWatch()
        {
            if (ftueWatchCoroutine != null)
            {
                AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(ftueWatchCoroutine);
                ftueWatchCoroutine = null;
            }
        }

        /// <summary>
        /// Despite its name, this reads a named instance field, public or not, by reflection,
        /// walking up the base types until one declares it. It returns null when no type has the
        /// field or when the value is not a T.
        /// </summary>
        private static T? GetComponentInParentField<T>(object target, string fieldName) where T : class
        {
            Type type = target.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target) as T;
                }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Waits frame by frame while FtueIsRunning and FTUEManager's Animator exists but is
        /// disabled, then waits one more frame. If FtueSpeechClaimingStateActive is set by then, it
        /// ends without announcing. Otherwise it announces the screen if it is still open and has
        /// rows.
        /// </summary>
        private IEnumerator WatchFtue()
        {
            FTUEManager ftueManager = ManagerSingleton<FTUEManager>.instance;
            Animator? ftueAnimator = ((ftueManager != null) ? ftueManager.GetComponent<Animator>() : null);
            while (FtueState.FtueIsRunning && ftueAnimator != null && !ftueAnimator!.enabled)
            {
                yield return null;
            }
            yield return null;
            if (FtueState.FtueSpeechClaimingStateActive)
            {
                FileLogger.Log(StringTable.pj());
                ftueWatchCoroutine = null;
                yield break;
            }
            FileLogger.Log(StringTable.pK());
            ftueWatchCoroutine = null;
            if (containerOpen && menus.Count > 0)
            {
                AnnounceOpen();
            }
        }

        /// <summary>
        /// Back from any row asks HubMenuAccessibility to dismiss the menu.
        /// </summary>
        private static void OnBackRequested()
        {
            HubMenuAccessibility.TryDismissMenu();
        }

        /// <summary>
        /// Sort key that puts higher y first and then lower x, as long as x differences stay below
        /// 10000 per unit of y. Example: y = 100, x = 50 gives -999950, which sorts before y = 90,
        /// x = 0 at -900000.
        /// </summary>
        private static float GetScreenOrder(Transform transform)
        {
            Vector3 position = transform.position;
            return (0f - position.y) * 10000f + position.x;
        }
    }
}
