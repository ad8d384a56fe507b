/*
 * Lets the shop hub screen be driven from the keyboard by sorting its on-screen controls into
 * GridNavigator groups and moving focus between those groups. Harmony postfixes on the shop
 * controller's activate and deactivate methods push this object onto the ScreenManager and remove
 * it, reaching it through a static instance set by the constructor. BuildGroups collects the top
 * navigation buttons, the page tabs, and either code-card entry and scanned-card lists or product
 * rows, ordered by screen position. Reset reads Tab and arrow keys to change group and rebuilds
 * when the screen key changes. While the tutorial runs, focus narrows to its single highlighted
 * element and announcing waits for a coroutine.
 */
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using TPCI.Coroutines;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    internal sealed class ShopNavigator : INamedTarget
    {
        /// <summary>
        /// Set by the constructor so the static Harmony postfixes can reach the live navigator; a
        /// later construction replaces it.
        /// </summary>
        private static ShopNavigator instance;

        private readonly ScreenManager screenManager;
        /// <summary>
        /// One navigator per group, in the order they were added: navigation buttons, tabs, then
        /// content groups. currentGroup, tabGroup, contentGroup and scannedGroup all index into
        /// this list.
        /// </summary>
        private readonly List<GridNavigator> groups = new List<GridNavigator>();
        /// <summary>
        /// -1 means no group is selected, for example after a rebuild that found nothing.
        /// </summary>
        private int currentGroup = -1;
        private HUBShopScreenController shopScreen;
        private bool isActive;
        private bool hasAnnounced;
        /// <summary>
        /// Item counts of the groups recorded by Enter; Focus compares them with the current layout
        /// to decide between restoring savedIndex and announcing afresh.
        /// </summary>
        private string savedLayout = string.Empty;
        private int savedIndex = -1;
        /// <summary>
        /// Last value of GetScreenKey; Reset rebuilds whenever the live key differs from this.
        /// </summary>
        private string lastScreenKey = string.Empty;
        private ScannedCardListView scannedList;
        private UnityEngine.Events.UnityAction listUpdatedHandler;
        /// <summary>
        /// Scanned-list length seen last, used to tell an added card from a removal or a refresh.
        /// </summary>
        private int scannedCount;
        private int scannedGroup = -1;
        /// <summary>
        /// Set by the scan-effect postfix and consumed by the next Reset, so the result text is
        /// read once after the effect has started.
        /// </summary>
        private bool scanResultPending;
        /// <summary>
        /// Tutorial element last focused, so a focus-changed event naming the same element is
        /// ignored.
        /// </summary>
        private UnityEngine.UI.Selectable ftueFocus;
        private bool focusHooked;
        private UnityEngine.Coroutine ftueWait;
        /// <summary>
        /// -1 when there is no tab group; checked so that moving onto the tabs selects the tab that
        /// is switched on.
        /// </summary>
        private int tabGroup = -1;
        /// <summary>
        /// First group after the tabs holding shop content; GetDefaultGroup prefers it.
        /// </summary>
        private int contentGroup = -1;

        public ShopNavigator(ScreenManager manager)
        {
            screenManager = manager;
            instance = this;
        }

        /// <summary>
        /// The activate method is required: if it cannot be found an error is logged and neither of
        /// the other two patches is applied. The deactivate and scan-effect patches are each
        /// applied only when their target is found.
        /// </summary>
        public static void ApplyPatches(Harmony harmony, ScreenManager manager)
        {
            new ShopNavigator(manager);

            MethodInfo activate = AccessTools.Method(typeof(HUBShopScreenController), StringTable.dh(), null, null);
            if (activate == null)
            {
                FileLogger.LogError(StringTable.Ne());
                return;
            }

            harmony.Patch(activate, null, new HarmonyMethod(AccessTools.Method(typeof(ShopNavigator), StringTable.IA(), null, null)), null, null);

            MethodInfo deactivate = AccessTools.Method(typeof(HUBShopScreenController), StringTable.Jy(), null, null);
            if (deactivate != null)
            {
                harmony.Patch(deactivate, null, new HarmonyMethod(AccessTools.Method(typeof(ShopNavigator), StringTable.Dq(), null, null)), null, null);
            }

            MethodInfo playScan = AccessTools.Method(typeof(ShopPageCodeCardScreen), StringTable.NF(), null, null);
            if (playScan != null)
            {
                harmony.Patch(playScan, null, new HarmonyMethod(AccessTools.Method(typeof(ShopNavigator), StringTable.Nf(), null, null)), null, null);
            }

            FileLogger.Log(StringTable.NG());
        }

        public string Name
        {
            get
            {
                return StringTable.NE();
            }
        }

        /// <summary>
        /// Records the controller on every call but pushes onto the ScreenManager only on the first
        /// call of an active period, so repeated activations do not stack the navigator.
        /// </summary>
        private static void Activate_Postfix(HUBShopScreenController __instance)
        {
            if (instance == null)
            {
                return;
            }

            instance.shopScreen = __instance;
            if (!instance.isActive)
            {
                instance.isActive = true;
                instance.screenManager.Push(instance);
            }
        }

        /// <summary>
        /// Ignores calls from any controller other than the one recorded at activation. The
        /// scanned-list listener is removed before the navigator leaves the ScreenManager.
        /// </summary>
        private static void Deactivate_Postfix(HUBShopScreenController __instance)
        {
            if (instance == null || instance.shopScreen != __instance)
            {
                return;
            }

            if (!instance.isActive)
            {
                return;
            }

            instance.isActive = false;
            instance.UnhookScannedList();
            instance.screenManager.Remove(instance);
            instance.shopScreen = null;
        }

        /// <summary>
        /// Reads only the first argument and sets the pending flag only when it converts to 3. A
        /// failed conversion is swallowed, which leaves the flag unchanged.
        /// </summary>
        private static void PlayScanFX_Postfix(object[] __args)
        {
            if (instance == null || !instance.isActive || __args == null || __args.Length == 0)
            {
                return;
            }

            try
            {
                // Convert.ToInt32 also accepts enum values and numeric strings, so the argument's
                // declared type does not matter here.
                if (Convert.ToInt32(__args[0]) == 3)
                {
                    instance.scanResultPending = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The focus-changed hook is attached before anything else so tutorial focus moves are seen
        /// even when this call returns early. A running tutorial with a live focused element takes
        /// precedence over the normal groups.
        /// </summary>
        public void Activate()
        {
            this.HookFocusChanged();

            if (FtueState.FtueIsRunning)
            {
                UnityEngine.UI.Selectable focused = FtueState.FocusedElement;
                if (focused != null && focused.isActiveAndEnabled)
                {
                    this.FocusFtueElement();
                    return;
                }
            }

            this.BuildGroups();
            if (this.groups.Count == 0)
            {
                return;
            }

            this.currentGroup = this.GetDefaultGroup();
            // The default group is selected without saying anything yet; speech comes later from
            // Announce or from the tutorial wait.
            this.groups[this.currentGroup].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                // Announcing is deferred to the coroutine while the tutorial runs, so Announce is
                // not called here.
                this.StartFtueWait();
                return;
            }

            this.Announce();
        }

        /// <summary>
        /// Like Activate, but it keeps the current group when it is still in range. It returns to
        /// the saved item only when every group has the same item count as when Enter ran.
        /// </summary>
        public void Focus()
        {
            if (FtueState.FtueIsRunning)
            {
                UnityEngine.UI.Selectable focused = FtueState.FocusedElement;
                if (focused != null && focused.isActiveAndEnabled)
                {
                    this.FocusFtueElement();
                    return;
                }
            }

            this.BuildGroups();
            if (this.groups.Count == 0)
            {
                return;
            }

            // currentGroup can be out of range when the rebuild produced fewer groups than before,
            // or -1 after a tutorial focus.
            if (this.currentGroup < 0 || this.currentGroup >= this.groups.Count)
            {
                this.currentGroup = this.GetDefaultGroup();
            }

            this.groups[this.currentGroup].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                this.StartFtueWait();
                return;
            }

            if (this.GetLayoutSignature() != this.savedLayout)
            {
                this.Announce();
            }
            else
            {
                this.RestoreSavedPosition();
            }
        }

        /// <summary>
        /// Any pending tutorial wait is cancelled first so it cannot announce over whatever is
        /// entered next.
        /// </summary>
        public void Enter()
        {
            this.StopFtueWait();
            this.savedLayout = this.GetLayoutSignature();
            this.savedIndex = this.groups.Count > 0 && this.currentGroup >= 0 && this.currentGroup < this.groups.Count
                ? this.groups[this.currentGroup].Index
                : -1;
        }

        /// <summary>
        /// Falls back to MoveVertical on the current group when the saved index is negative or
        /// beyond the group's size.
        /// </summary>
        private void RestoreSavedPosition()
        {
            GridNavigator group = this.groups[this.currentGroup];
            if (this.savedIndex >= 0 && this.savedIndex < group.Count)
            {
                group.SelectItemAt(this.savedIndex, false, true);
                return;
            }

            group.MoveVertical(false, true);
        }

        public void Exit()
        {
            if (this.groups.Count == 0)
            {
                return;
            }

            this.Announce();
        }

        /// <summary>
        /// Reports the group index, the item index within it (-1 when no group is selected) and the
        /// screen key, formatted by the StringTable pattern.
        /// </summary>
        public string GetDescription()
        {
            if (this.shopScreen == null)
            {
                return StringTable.Ng();
            }

            int current = (this.groups.Count > 0 && this.currentGroup >= 0) ? this.groups[this.currentGroup].Index : -1;
            return string.Format(StringTable.NH(), this.currentGroup, current, this.GetScreenKey());
        }

        /// <summary>
        /// Input.GetKeyDown is true only in the frame a key went down, so this method reacts to
        /// keys only when it runs in that frame. A change of screen key rebuilds and returns, so
        /// that frame's keys are not applied to the old groups.
        /// </summary>
        public void Reset()
        {
            // Without a shop controller the navigator marks itself inactive and leaves the
            // ScreenManager.
            if (this.shopScreen == null)
            {
                this.isActive = false;
                this.screenManager.Remove(this);
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            // Screen-key rebuilds are skipped during the tutorial, because FocusFtueElement keeps
            // a single tutorial group instead.
            if (!FtueState.FtueIsRunning)
            {
                string screenKey = this.GetScreenKey();
                if (screenKey != this.lastScreenKey)
                {
                    this.lastScreenKey = screenKey;
                    this.Rebuild();
                    return;
                }
            }

            if (this.scanResultPending)
            {
                this.AnnounceScanResult();
            }

            if (this.groups.Count == 0)
            {
                return;
            }

            GridNavigator group = this.groups[this.currentGroup];
            bool isTextField = group.CurrentIsTextField;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool backwards = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // In a text field Tab first tries to move within the group. The jump to the next
                // group happens only when the index did not change, that is, at the group's first
                // or last item.
                if (isTextField)
                {
                    int previousIndex = group.Index;
                    if (backwards)
                    {
                        group.MoveUp();
                    }
                    else
                    {
                        group.MoveDown();
                    }

                    if (group.Index != previousIndex)
                    {
                        return;
                    }
                }

                if (this.groups.Count > 1)
                {
                    // The group index wraps in both directions: with 3 groups, Shift+Tab from
                    // group 0 gives (0 - 1 + 3) % 3 = 2.
                    this.currentGroup = (this.currentGroup + (backwards ? -1 : 1) + this.groups.Count) % this.groups.Count;
                    if (this.currentGroup == this.tabGroup)
                    {
                        this.FocusTabGroup(true);
                        return;
                    }

                    this.groups[this.currentGroup].MoveHorizontal(true, true);
                }

                return;
            }

            // Up at the top row moves to the previous group and keeps the column. On the tab group
            // it selects the active tab instead. Arrow keys are left to text fields when a field
            // is current.
            if (!isTextField && Input.GetKeyDown(KeyCode.UpArrow) && this.currentGroup > 0 && group.IsAtTopRow)
            {
                int column = group.CurrentColumn;
                this.currentGroup--;
                if (this.currentGroup == this.tabGroup)
                {
                    this.FocusTabGroup(true);
                    return;
                }

                this.groups[this.currentGroup].MoveToColumn(column, true, true);
                return;
            }

            // Down at the bottom row moves into the next group, passing the current column.
            if (!isTextField && Input.GetKeyDown(KeyCode.DownArrow) && this.currentGroup < this.groups.Count - 1 && group.IsAtBottomRow)
            {
                int column = group.CurrentColumn;
                this.currentGroup++;
                this.groups[this.currentGroup].MoveToRow(column, true, true);
                return;
            }

            // Reached only when no key above was handled.
            group.ResetPosition();
        }

        /// <summary>
        /// The first call speaks the screen name, joined with the active tab name when there is
        /// one, and then moves within the current group. Every later call only runs MoveVertical on
        /// the current group, because hasAnnounced is never cleared.
        /// </summary>
        private void Announce()
        {
            if (this.groups.Count == 0)
            {
                return;
            }

            if (!this.hasAnnounced)
            {
                string tabName = this.GetActiveTabName();
                string text = string.IsNullOrWhiteSpace(tabName) ? this.Name : this.Name + StringTable.d() + tabName;
                this.screenManager.Speech.A(text, true);
                this.groups[this.currentGroup].MoveHorizontal(true, false);
                this.hasAnnounced = true;
            }
            else
            {
                this.groups[this.currentGroup].MoveVertical(true, true);
            }
        }

        /// <summary>
        /// Joins the item count of each group, so groups of 5, 3 and 8 items give "5", "3" and "8"
        /// with the StringTable separator between them. Any change in size or number of groups
        /// changes the signature.
        /// </summary>
        private string GetLayoutSignature()
        {
            return string.Join(StringTable.hQ(), this.groups.Select(g => g.Count));
        }

        /// <summary>
        /// All group indices are cleared before rebuilding, so an index left from an older layout
        /// cannot point into the new list. The claimed set keeps navigation buttons, tabs and
        /// product buttons out of the catch-all "others" group.
        /// </summary>
        private void BuildGroups()
        {
            this.groups.Clear();
            this.tabGroup = -1;
            this.contentGroup = -1;
            this.scannedGroup = -1;

            if (this.shopScreen == null)
            {
                this.lastScreenKey = this.GetScreenKey();
                return;
            }

            HashSet<UnityEngine.UI.Selectable> claimed = new HashSet<UnityEngine.UI.Selectable>();
            List<UnityEngine.UI.Selectable> navButtons = new List<UnityEngine.UI.Selectable>();

            // The top controller is found by searching the whole scene, not through the shop
            // screen, and its button list and extra button are read by field name.
            HUBTopController_L topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                List<PersistentNavButtonGroup> buttonGroups = GetField<List<PersistentNavButtonGroup>>(topController, StringTable.aS());
                if (buttonGroups != null)
                {
                    foreach (PersistentNavButtonGroup buttonGroup in buttonGroups)
                    {
                        UnityEngine.UI.Button button = buttonGroup != null ? GetField<UnityEngine.UI.Button>(buttonGroup, StringTable.Kg()) : null;
                        // Only buttons that are active, enabled and interactable are kept.
                        if (button != null && button.isActiveAndEnabled && button.IsInteractable())
                        {
                            navButtons.Add(button);
                        }
                    }
                }

                Transform extraTransform = GetField<Transform>(topController, StringTable.KH());
                UnityEngine.UI.Button extraButton = extraTransform != null ? extraTransform.GetComponent<UnityEngine.UI.Button>() : null;
                if (extraButton != null && extraButton.isActiveAndEnabled && extraButton.IsInteractable())
                {
                    navButtons.Add(extraButton);
                }
            }

            if (navButtons.Count > 0)
            {
                // Sorted by GetSortKey, so the buttons read top to bottom, then left to right.
                List<UnityEngine.UI.Selectable> ordered = navButtons.OrderBy(s => GetSortKey(s.transform)).ToList();
                foreach (UnityEngine.UI.Selectable selectable in ordered)
                {
                    claimed.Add(selectable);
                }

                this.AddGroup(ordered, SelectableLabelResolver.GetNavGroupLabel);
            }

            // Each page tab's toggle is used as its selectable. Inactive tabs and tabs without a
            // toggle are dropped before sorting.
            List<UnityEngine.UI.Selectable> tabs = this.shopScreen
                .GetComponentsInChildren<PageDragTab>(false)
                .Select(t => t.toggle)
                .Where(t => t != null && t.isActiveAndEnabled)
                .Cast<UnityEngine.UI.Selectable>()
                .OrderBy(s => GetSortKey(s.transform))
                .ToList();
            foreach (UnityEngine.UI.Selectable tab in tabs)
            {
                claimed.Add(tab);
            }

            if (tabs.Count > 0)
            {
                this.AddGroup(tabs, GetTabLabel, true, StringTable.Nh());
                this.tabGroup = this.groups.Count - 1;
            }

            ShopPageSubScreen subScreen = this.GetCurrentSubScreen();
            // The code-card page gets its own groups, an entry group and a scanned group, instead
            // of product rows. Its scanned list is hooked each time it is built.
            if (subScreen is ShopPageCodeCardScreen codeCardScreen)
            {
                this.HookScannedList(codeCardScreen);

                List<UnityEngine.UI.Selectable> entryItems = GetCodeEntryItems(codeCardScreen);
                if (entryItems.Count > 0)
                {
                    this.AddGroup(entryItems, GetCodeCardLabel, false, StringTable.NI());
                    if (this.contentGroup < 0)
                    {
                        this.contentGroup = this.groups.Count - 1;
                    }
                }

                List<UnityEngine.UI.Selectable> scannedItems = GetScannedItems(codeCardScreen);
                if (scannedItems.Count > 0)
                {
                    this.AddGroup(scannedItems, GetCodeCardLabel, false, StringTable.lF());
                    this.scannedGroup = this.groups.Count - 1;
                    if (this.contentGroup < 0)
                    {
                        this.contentGroup = this.groups.Count - 1;
                    }
                }
            }
            else if (subScreen != null)
            {
                // Each row holds its sort key, its items and its label, so product rows and the
                // leftover group can be ordered together by position.
                List<(float Y, List<UnityEngine.UI.Selectable> Items, string LocKey)> rows = new List<(float, List<UnityEngine.UI.Selectable>, string)>();

                foreach (ShopProductCollection row in GetProductCollections(subScreen))
                {
                    List<UnityEngine.UI.Selectable> buttons = GetProductButtons(row);
                    if (buttons.Count == 0)
                    {
                        continue;
                    }

                    foreach (UnityEngine.UI.Selectable button in buttons)
                    {
                        claimed.Add(button);
                    }

                    // The row's position comes from the collection transform, not from its first
                    // button.
                    rows.Add((GetSortKey(row.transform), buttons, ShopLabelText.GetComponentLabel(row)));
                }

                List<UnityEngine.UI.Selectable> others = GetOtherSelectables(subScreen, claimed);
                if (others.Count > 0)
                {
                    // The leftover group is placed by the position of its first item, which is
                    // already the top-left one after sorting.
                    rows.Add((GetSortKey(others[0].transform), others, GetOtherGroupName(subScreen)));
                }

                // Sorting ascending by the key puts higher rows first, because GetSortKey negates
                // y.
                rows.Sort((left, right) => left.Y.CompareTo(right.Y));
                foreach ((float Y, List<UnityEngine.UI.Selectable> Items, string LocKey) row in rows)
                {
                    // A null resolver is passed here, so these groups keep the GridNavigator
                    // default labels.
                    this.AddGroup(row.Items, null, false, row.LocKey);
                    if (this.contentGroup < 0)
                    {
                        this.contentGroup = this.groups.Count - 1;
                    }
                }
            }

            // The key is stored after building so the next Reset does not rebuild the same screen
            // again.
            this.lastScreenKey = this.GetScreenKey();
        }

        /// <summary>
        /// Replaces all groups with a single group holding only the tutorial's focused element.
        /// Toggles get radio mode so their on/off state is handled as a choice.
        /// </summary>
        private void FocusFtueElement()
        {
            this.StopFtueWait();
            this.groups.Clear();
            this.currentGroup = -1;
            this.tabGroup = -1;
            this.contentGroup = -1;
            // The key is cleared so that once the tutorial ends, Reset rebuilds the full groups.
            this.lastScreenKey = string.Empty;

            UnityEngine.UI.Selectable focused = FtueState.FocusedElement;
            this.ftueFocus = focused;
            if (focused == null || !focused.isActiveAndEnabled)
            {
                return;
            }

            this.AddGroup(new List<UnityEngine.UI.Selectable> { focused }, null, false);
            this.currentGroup = 0;
            this.groups[0].RadioToggleMode = focused is UnityEngine.UI.Toggle;
            this.groups[0].MoveHorizontal(true, true);
        }

        /// <summary>
        /// Prefers the first content group, then the tabs, then group 0; callers check that at
        /// least one group exists.
        /// </summary>
        private int GetDefaultGroup()
        {
            if (this.contentGroup >= 0 && this.contentGroup < this.groups.Count)
            {
                return this.contentGroup;
            }

            if (this.tabGroup >= 0 && this.tabGroup < this.groups.Count)
            {
                return this.tabGroup;
            }

            return 0;
        }

        /// <summary>
        /// The key combines the sub-screen type name, the current page (-1 when unreadable) and the
        /// number of active products. For example, products finishing loading moves the count from
        /// 0 to 6, which changes the key, so Reset rebuilds.
        /// </summary>
        private string GetScreenKey()
        {
            ShopPageSubScreen subScreen = this.GetCurrentSubScreen();
            if (subScreen == null)
            {
                return StringTable.K();
            }

            int page = -1;
            try
            {
                PageDragManager pageManager = this.shopScreen != null && this.shopScreen.builder != null ? this.shopScreen.builder.GetPageDragManager() : null;
                if (pageManager != null)
                {
                    page = pageManager.currentPage;
                }
            }
            catch
            {
            }

            int productCount = subScreen.GetComponentsInChildren<ShopProductController>(false).Length;
            return string.Format(StringTable.Ni(), subScreen.GetType().Name, page, productCount);
        }

        /// <summary>
        /// Keeps the old group index, clamped to the new size: with old index 4 and 3 new groups
        /// the result is 2. When there was no previous group, the default group is used.
        /// </summary>
        private void Rebuild()
        {
            int oldIndex = this.currentGroup;
            this.BuildGroups();
            if (this.groups.Count == 0)
            {
                this.currentGroup = -1;
                return;
            }

            this.currentGroup = Mathf.Clamp(oldIndex < 0 ? this.GetDefaultGroup() : oldIndex, 0, this.groups.Count - 1);
            if (this.currentGroup == this.tabGroup)
            {
                this.FocusTabGroup(false);
                return;
            }

            this.groups[this.currentGroup].MoveVertical(false, true);
        }

        /// <summary>
        /// Selects the tab whose toggle is on. When none is on, it falls back to MoveHorizontal on
        /// the tab group.
        /// </summary>
        private void FocusTabGroup(bool announce)
        {
            if (this.tabGroup < 0 || this.tabGroup >= this.groups.Count)
            {
                return;
            }

            GridNavigator tabs = this.groups[this.tabGroup];
            for (int i = 0; i < tabs.Items.Count; i++)
            {
                if (tabs.Items[i] is UnityEngine.UI.Toggle toggle && toggle.isOn)
                {
                    tabs.SelectItemAt(i, announce, true);
                    return;
                }
            }

            tabs.MoveHorizontal(announce, true);
        }

        /// <summary>
        /// Follows shop controller, builder, page manager, current screen, sub-screen component.
        /// Any null link or exception along the way yields null.
        /// </summary>
        private ShopPageSubScreen GetCurrentSubScreen()
        {
            if (this.shopScreen == null)
            {
                return null;
            }

            try
            {
                ShopBuilder builder = this.shopScreen.builder;
                PageDragManager pageManager = builder != null ? builder.GetPageDragManager() : null;
                GameObject screen = pageManager != null ? pageManager.GetCurrentScreen() : null;
                return screen != null ? screen.GetComponent<ShopPageSubScreen>() : null;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Keeps only active collections that hold at least one active product, sorted by position.
        /// </summary>
        private static List<ShopProductCollection> GetProductCollections(Component root)
        {
            return root.GetComponentsInChildren<ShopProductCollection>(false)
                .Where(c => c != null && c.gameObject.activeInHierarchy)
                .Where(c => c.GetComponentsInChildren<ShopProductController>(false).Length > 0)
                .OrderBy(c => GetSortKey(c.transform))
                .ToList();
        }

        /// <summary>
        /// Takes the first active button under each product, so each product is one item even if it
        /// has several buttons.
        /// </summary>
        private static List<UnityEngine.UI.Selectable> GetProductButtons(ShopProductCollection collection)
        {
            List<UnityEngine.UI.Selectable> buttons = new List<UnityEngine.UI.Selectable>();
            foreach (ShopProductController product in collection.GetComponentsInChildren<ShopProductController>(false))
            {
                UnityEngine.UI.Button button = product.GetComponentInChildren<UnityEngine.UI.Button>(false);
                if (button != null && button.isActiveAndEnabled)
                {
                    buttons.Add(button);
                }
            }

            return buttons.OrderBy(s => GetSortKey(s.transform)).ToList();
        }

        private static List<UnityEngine.UI.Selectable> GetOtherSelectables(Component root, HashSet<UnityEngine.UI.Selectable> claimed)
        {
            // Catch-all for buttons, toggles and both input field kinds that are not already
            // claimed and not inside a product. Locked series entries are left out.
            return root.GetComponentsInChildren<UnityEngine.UI.Selectable>(false)
                .Where(s => s is UnityEngine.UI.Button || s is UnityEngine.UI.Toggle || s is TMP_InputField || s is UnityEngine.UI.InputField)
                .Where(s => s.isActiveAndEnabled)
                .Where(s => !claimed.Contains(s))
                .Where(s => s.GetComponentInParent<ShopProductController>() == null)
                .Where(s => !IsLockedSeriesItem(s))
                .OrderBy(s => GetSortKey(s.transform))
                .ToList();
        }

        /// <summary>
        /// A selectable counts as locked only when it sits under a series selector and is not
        /// interactable.
        /// </summary>
        private static bool IsLockedSeriesItem(UnityEngine.UI.Selectable selectable)
        {
            return selectable.GetComponentInParent<ExpandableSeriesSelector>() != null
                && !selectable.IsInteractable();
        }

        private static string GetOtherGroupName(Component subScreen)
        {
            return subScreen is ShopPageExpansionsScreen
                ? StringTable.NJ()
                : StringTable.Nj();
        }

        /// <summary>
        /// The input field comes first, then the button whose persistent click method matches pm(),
        /// then the remaining buttons in position order. Buttons matched by Nk and NL go to the
        /// scanned group in GetScannedItems, and those plus Nl are skipped here. Other buttons are
        /// kept only if they show a letter or call NM.
        /// </summary>
        private static List<UnityEngine.UI.Selectable> GetCodeEntryItems(ShopPageCodeCardScreen screen)
        {
            List<UnityEngine.UI.Selectable> items = new List<UnityEngine.UI.Selectable>();
            TMP_InputField inputField = GetField<TMP_InputField>(screen, StringTable.NK());
            if (inputField != null && inputField.isActiveAndEnabled)
            {
                items.Add(inputField);
            }

            List<UnityEngine.UI.Button> buttons = screen.GetComponentsInChildren<UnityEngine.UI.Button>(false).Where(b => b.isActiveAndEnabled).ToList();

            UnityEngine.UI.Button primary = buttons.FirstOrDefault(b => HasPersistentMethod(b, StringTable.pm()));
            if (primary != null)
            {
                items.Add(primary);
            }

            foreach (UnityEngine.UI.Button button in buttons.OrderBy(b => GetSortKey(b.transform)))
            {
                if (items.Contains(button))
                {
                    continue;
                }
                if (HasPersistentMethod(button, StringTable.Nk()) || HasPersistentMethod(button, StringTable.NL()) || HasPersistentMethod(button, StringTable.Nl()))
                {
                    continue;
                }
                if (HasLetterText(button) || HasPersistentMethod(button, StringTable.NM()))
                {
                    items.Add(button);
                }
            }

            return items;
        }

        /// <summary>
        /// Buttons matching Nk come in position order. The first button matching NL, if any, is
        /// appended after them.
        /// </summary>
        private static List<UnityEngine.UI.Selectable> GetScannedItems(ShopPageCodeCardScreen screen)
        {
            List<UnityEngine.UI.Selectable> items = new List<UnityEngine.UI.Selectable>();
            List<UnityEngine.UI.Button> buttons = screen.GetComponentsInChildren<UnityEngine.UI.Button>(false).Where(b => b.isActiveAndEnabled).ToList();

            foreach (UnityEngine.UI.Button button in buttons.OrderBy(b => GetSortKey(b.transform)))
            {
                if (HasPersistentMethod(button, StringTable.Nk()))
                {
                    items.Add(button);
                }
            }

            UnityEngine.UI.Button fallback = buttons.FirstOrDefault(b => HasPersistentMethod(b, StringTable.NL()));
            if (fallback != null)
            {
                items.Add(fallback);
            }

            return items;
        }

        /// <summary>
        /// Items inside a scanned-list entry are read as the entry's name with a suffix, or a fixed
        /// text when the name is empty. Everything else uses the GridNavigator default description.
        /// </summary>
        private static string GetCodeCardLabel(UnityEngine.UI.Selectable selectable)
        {
            ScannedCardListViewItem item = selectable.GetComponentInParent<ScannedCardListViewItem>();
            if (item != null)
            {
                string name = GetScannedItemName(item);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name + StringTable.Nm();
                }
                return StringTable.NN();
            }
            return GridNavigator.DescribeSelectable(selectable);
        }

        /// <summary>
        /// Returns the trimmed text of the item's label field, or null when the field is missing,
        /// empty or throws.
        /// </summary>
        private static string GetScannedItemName(ScannedCardListViewItem item)
        {
            try
            {
                LocText label = GetField<TPCI.Localization.LocText>(item, StringTable.Nn());
                string text = label != null ? label.CurrentText : null;
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// BuildGroups calls this on each rebuild; the early return for the same list instance
        /// keeps the listener from being added twice. The list's count at hook time becomes the
        /// baseline for detecting additions.
        /// </summary>
        private void HookScannedList(ShopPageCodeCardScreen screen)
        {
            ScannedCardListView list = GetField<ScannedCardListView>(screen, StringTable.NO());
            if (list == null || list == this.scannedList)
            {
                return;
            }

            this.UnhookScannedList();
            this.scannedList = list;
            this.listUpdatedHandler = this.OnScannedListUpdated;

            try
            {
                list.onListUpdated.AddListener(this.listUpdatedHandler);
            }
            catch
            {
            }

            this.scannedCount = list.count;
        }

        /// <summary>
        /// Removal failures are swallowed, and the references are cleared either way.
        /// </summary>
        private void UnhookScannedList()
        {
            if (this.scannedList != null && this.listUpdatedHandler != null)
            {
                try
                {
                    this.scannedList.onListUpdated.RemoveListener(this.listUpdatedHandler);
                }
                catch
                {
                }
            }

            this.scannedList = null;
            this.listUpdatedHandler = null;
        }

        /// <summary>
        /// The list length is compared with the last count: going from 2 to 3 counts as added, and
        /// focus jumps to the scanned group after speaking StringTable.No(). A drop from 3 to 2 or
        /// an unchanged count keeps the current group and only re-runs MoveVertical.
        /// </summary>
        private void OnScannedListUpdated()
        {
            if (!this.isActive || this.shopScreen == null)
            {
                return;
            }

            ShopPageSubScreen subScreen = this.GetCurrentSubScreen();
            if (!(subScreen is ShopPageCodeCardScreen))
            {
                return;
            }

            int count = this.scannedList != null ? this.scannedList.count : 0;
            bool added = count > this.scannedCount;
            this.scannedCount = count;

            this.BuildGroups();
            if (this.groups.Count == 0)
            {
                this.currentGroup = -1;
                return;
            }

            if (added && this.scannedGroup >= 0 && this.scannedGroup < this.groups.Count)
            {
                this.currentGroup = this.scannedGroup;
                this.screenManager.Speech.A(StringTable.No(), true);
                this.groups[this.currentGroup].MoveHorizontal(true, false);
                return;
            }

            if (this.currentGroup < 0 || this.currentGroup >= this.groups.Count)
            {
                this.currentGroup = this.GetDefaultGroup();
            }

            this.groups[this.currentGroup].MoveVertical(false, true);
        }

        /// <summary>
        /// The flag is cleared before reading, so a failed or empty read is not retried on later
        /// frames.
        /// </summary>
        private void AnnounceScanResult()
        {
            this.scanResultPending = false;
            if (!(this.GetCurrentSubScreen() is ShopPageCodeCardScreen codeCardScreen))
            {
                return;
            }

            string message = null;
            try
            {
                LocText resultLabel = GetField<TPCI.Localization.LocText>(codeCardScreen, StringTable.NP());
                string text = resultLabel != null ? resultLabel.CurrentText : null;
                message = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(message))
            {
                this.screenManager.Speech.A(message, true);
            }
        }

        /// <summary>
        /// Only persistent listeners on onClick are inspected; listeners added at runtime through
        /// AddListener are not counted by GetPersistentEventCount.
        /// </summary>
        private static bool HasPersistentMethod(UnityEngine.UI.Button button, string methodName)
        {
            if (button == null)
            {
                return false;
            }

            int count = button.onClick.GetPersistentEventCount();
            for (int i = 0; i < count; i++)
            {
                if (button.onClick.GetPersistentMethodName(i) == methodName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any active text child contains at least one letter, so a button whose only
        /// text is digits or symbols returns false.
        /// </summary>
        private static bool HasLetterText(UnityEngine.UI.Selectable selectable)
        {
            foreach (TMPro.TMP_Text label in selectable.GetComponentsInChildren<TMPro.TMP_Text>(false))
            {
                string text = label.text;
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                foreach (char c in text)
                {
                    if (char.IsLetter(c))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first tab whose toggle is on is considered. Its localized text is used unless
        /// it contains StringTable.a(); otherwise its visible text is used, and null when that is
        /// empty.
        /// </summary>
        private string GetActiveTabName()
        {
            if (this.shopScreen == null)
            {
                return null;
            }

            foreach (PageDragTab tab in this.shopScreen.GetComponentsInChildren<PageDragTab>(false))
            {
                if (tab.toggle == null || !tab.toggle.isOn)
                {
                    continue;
                }

                string locId = tab.GetLocTextID();
                if (!string.IsNullOrEmpty(locId))
                {
                    string localized = TPCI.Localization.LocalizationManager.Instance?.GetString(locId);
                    if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains(StringTable.a()))
                    {
                        return localized;
                    }
                }

                TMPro.TMP_Text label = tab.GetComponentInChildren<TMPro.TMP_Text>(false);
                return label != null && !string.IsNullOrEmpty(label.text) ? label.text : null;
            }

            return null;
        }

        /// <summary>
        /// Reset moves between groups on Tab, and each navigator is created with AllowTab off. The
        /// log lists at most 20 object names: with 25 items, 20 names are written plus a remainder
        /// of 5.
        /// </summary>
        private void AddGroup(List<UnityEngine.UI.Selectable> items, GridNavigator.LabelResolver resolver = null, bool radioToggles = false, string groupName = null)
        {
            GridNavigator navigator = new GridNavigator(this.screenManager.Speech)
            {
                AllowTab = false,
                RadioToggleMode = radioToggles,
                GroupName = groupName
            };
            navigator.SetItems(items, resolver);

            navigator.OnBack = GoBack;
            this.groups.Add(navigator);

            string names = string.Join(StringTable.d(), items.Take(20).Select(s => s == null ? StringTable.Mz() : s.gameObject.name));
            string more = items.Count > 20 ? string.Format(StringTable.lw(), items.Count - 20) : string.Empty;
            FileLogger.Log(string.Format(StringTable.Np(), this.groups.Count, groupName ?? StringTable.KQ(), items.Count, names, more));
        }

        /// <summary>
        /// The label is taken from localized tab text, then the visible text, then the object name.
        /// The toggle state text is added after it, and one more suffix is added when the tab is
        /// neither interactable nor on.
        /// </summary>
        private static string GetTabLabel(UnityEngine.UI.Selectable selectable)
        {
            string label = null;
            PageDragTab tab = selectable.GetComponent<PageDragTab>();
            if (tab != null)
            {
                string locId = tab.GetLocTextID();
                if (!string.IsNullOrEmpty(locId))
                {
                    string localized = TPCI.Localization.LocalizationManager.Instance?.GetString(locId);
                    if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains(StringTable.a()))
                    {
                        label = localized;
                    }
                }
            }

            if (string.IsNullOrEmpty(label))
            {
                TMPro.TMP_Text text = selectable.GetComponentInChildren<TMPro.TMP_Text>(false);
                label = (text != null && !string.IsNullOrEmpty(text.text)) ? text.text : selectable.gameObject.name;
            }

            UnityEngine.UI.Toggle toggle = selectable as UnityEngine.UI.Toggle;
            bool isOn = toggle != null && toggle.isOn;
            string state = isOn ? StringTable.Km() : StringTable.ki();

            return !selectable.interactable && !isOn
                ? label + StringTable.d() + state + StringTable.DV()
                : label + StringTable.d() + state;
        }

        /// <summary>
        /// The flag keeps the handler from being subscribed again on later Activate calls.
        /// </summary>
        private void HookFocusChanged()
        {
            if (this.focusHooked)
            {
                return;
            }

            FtueState.FocusedElementChanged += this.OnFocusedElementChanged;
            this.focusHooked = true;
        }

        /// <summary>
        /// Reacts only while active, only when the tutorial reports a different element from the
        /// one already focused, and only while the tutorial is running.
        /// </summary>
        private void OnFocusedElementChanged()
        {
            if (!this.isActive || this.shopScreen == null)
            {
                return;
            }

            if (FtueState.FocusedElement == this.ftueFocus)
            {
                return;
            }

            if (FtueState.FtueIsRunning)
            {
                this.FocusFtueElement();
            }
        }

        /// <summary>
        /// Any earlier wait is stopped first, so at most one WaitForFtue runs at a time.
        /// </summary>
        private void StartFtueWait()
        {
            this.StopFtueWait();
            this.ftueWait = AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(this.WaitForFtue());
        }

        private void StopFtueWait()
        {
            if (this.ftueWait != null)
            {
                AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(this.ftueWait);
                this.ftueWait = null;
            }
        }

        /// <summary>
        /// Waits frame by frame while the tutorial runs and its manager's Animator exists but is
        /// disabled, then waits one more frame. It announces only if the tutorial is not in its
        /// speech-claiming state and groups still exist.
        /// </summary>
        private System.Collections.IEnumerator WaitForFtue()
        {
            FTUEManager ftueManager = ManagerSingleton<FTUEManager>.instance;
            UnityEngine.Animator animator = ftueManager != null ? ftueManager.GetComponent<UnityEngine.Animator>() : null;

            while (FtueState.FtueIsRunning && animator != null && !animator.enabled)
            {
                yield return null;
            }

            yield return null;

            if (FtueState.FtueSpeechClaimingStateActive)
            {
                this.ftueWait = null;
                yield break;
            }

            this.ftueWait = null;
            if (this.isActive && this.groups.Count > 0)
            {
                this.Announce();
            }
        }

        /// <summary>
        /// Walks up the base types so fields declared privately in a parent class are found. It
        /// returns null when no type declares the name or when the value is not a T.
        /// </summary>
        private static T GetField<T>(object target, string fieldName) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target) as T;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Assigned as each group's OnBack; it calls HubMenuAccessibility.TryDismissMenu.
        /// </summary>
        private static void GoBack()
        {
            HubMenuAccessibility.TryDismissMenu();
        }

        /// <summary>
        /// Higher y sorts first, then smaller x: (100, 200) gives -1999900, (300, 200) gives
        /// -1999700 and (50, 100) gives -999950. One unit of y outweighs up to 10000 units of x.
        /// </summary>
        private static float GetSortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}
