/*
 * Makes the shop screen keyboard-navigable and spoken. Harmony postfixes on the shop controller's
 * activate and deactivate methods register this handler with the ScreenRouter, which then calls
 * OnEnter, OnExit, OnResume and Tick. Each rebuild reads the live Unity hierarchy, partly through
 * reflection on private fields, and splits its selectables into an ordered list of
 * KeyboardNavigator groups. Tick moves between groups with Tab, or with the arrow keys at a
 * group's edge, and otherwise lets the active group handle input. A content signature polled every
 * tick triggers rebuilds; the redeem page also rebuilds from a list event and reads a status line
 * once a scan postfix sets a pending flag; while FTUEHook reports a running FTUE, only the
 * highlighted element is exposed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Coroutines;
using TPCI.Localization;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // accessibility for the HUB Shop. Hooks HUBShopScreenController. The screen is
    // split into navigator groups in reading order: the top navigation, the shop's
    // tab row ("Shop section"), then the active sub-screen's content.
    //
    // REDEEM (ShopPageCodeCardScreen): the code field + Redeem share one group; the
    // scanned rewards (remove buttons + COLLECT ALL) form a separate "Rewards" group.
    // The scanned list's onListUpdated event triggers a rebuild, and the status line
    // is read once per scan after PlayScanFXAnimations runs with state 3.
    internal sealed class HUBShopScreen : IScreenHandler
    {
        public string Name => "Shop";

        /// <summary>
        /// Static handle that the Harmony postfixes use to reach the handler, because patched
        /// static methods get no handler instance. The constructor sets it, so the most recently
        /// constructed handler is the one the hooks drive.
        /// </summary>
        private static HUBShopScreen _instance;
        private readonly ScreenRouter _router;
        private HUBShopScreenController _controller;
        /// <summary>
        /// Set on the first activation and cleared on deactivation. It stops the router from
        /// receiving a second Activate while already active, and it gates the scan, list and FTUE
        /// callbacks.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Once set, Announce only re-reads the focused item instead of speaking the screen name
        /// and selected tab again.
        /// </summary>
        private bool _hasAnnouncedAtAll;

        // redeem-row live subscription to the scanned-cards list's onListUpdated
        // event, plus the pending flag set by PlayScanFXAnimations
        private ScannedCardListView _redeemList;
        /// <summary>
        /// The exact delegate that was added is kept so that UnsubscribeRedeem can remove that same
        /// instance.
        /// </summary>
        private UnityAction _redeemListener;
        /// <summary>
        /// Scanned-list count at the last update. OnScannedListUpdated treats a higher count as a
        /// newly added reward.
        /// </summary>
        private int _lastScannedCount;
        private bool _redeemResultPending;

        /// <summary>
        /// Last element the FTUE highlighted. A change event naming the same element is ignored, so
        /// it causes no rebuild.
        /// </summary>
        private Selectable _lastFtueTarget;
        private bool _subscribedToFtue;
        /// <summary>
        /// Handle of the running settlement wait. It lets a new wait or a rebuild stop the old one
        /// first.
        /// </summary>
        private Coroutine _ftueWaitCoroutine;

        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// -1 means no active group. Code that indexes _groups with it either checks the range
        /// first or runs right after a non-empty rebuild has set it.
        /// </summary>
        private int _activeGroup = -1;
        // pause-state snapshot (structure signature + in-group index)
        private string _structureAtPause = string.Empty;
        /// <summary>
        /// In-group index saved by OnExit. It is only reused when the group structure is unchanged
        /// on resume.
        /// </summary>
        private int _indexAtPause = -1;
        /// <summary>
        /// Value compared with ContentSig on every Tick. A mismatch means the sub-screen, page or
        /// product count changed.
        /// </summary>
        private string _lastContentSig = string.Empty;

        /// <summary>
        /// Positions inside _groups, reset to -1 by each rebuild and set only when the matching
        /// group is actually added.
        /// </summary>
        private int _rewardsGroupIndex = -1;
        private int _tabGroupIndex = -1;
        // first non-tab content group — where the default focus lands
        private int _firstContentGroupIndex = -1;

        /// <summary>
        /// Registers the new handler as the static instance that the hooks use.
        /// </summary>
        public HUBShopScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// The OnActivate patch is mandatory: without it the handler can never become active, so
        /// nothing else is patched. The deactivate and scan hooks are optional and are simply
        /// skipped when their methods can't be resolved.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new HUBShopScreen(router);
            MethodInfo activate = AccessTools.Method(typeof(HUBShopScreenController), "OnActivate");
            if (activate == null)
            {
                Log.Error("HUBShopScreen: could not resolve HUBShopScreenController.OnActivate");
                return;
            }
            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBShopScreen), nameof(Activate_Postfix))));

            MethodInfo deactivate = AccessTools.Method(typeof(HUBShopScreenController), "OnDeactivate");
            if (deactivate != null)
                harmony.Patch(deactivate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBShopScreen), nameof(Deactivate_Postfix))));

            // scan result hook for the Redeem row
            MethodInfo scanFx = AccessTools.Method(typeof(ShopPageCodeCardScreen), "PlayScanFXAnimations");
            if (scanFx != null)
                harmony.Patch(scanFx,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBShopScreen), nameof(PlayScanFX_Postfix))));

            Log.Info("HUBShopScreen installed");
        }

        /// <summary>
        /// Always records the newest controller, but hands the handler to the router only when it
        /// isn't already active. A repeated OnActivate therefore just swaps the controller
        /// reference.
        /// </summary>
        private static void Activate_Postfix(HUBShopScreenController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(HUBShopScreenController __instance)
        {
            // Deactivation of a controller other than the tracked one is ignored, so an unrelated
            // controller closing cannot tear down the active shop.
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            // The scanned-list listener is removed before the router lets go, so no list event can
            // rebuild groups for a closed screen.
            _instance.UnsubscribeRedeem();
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        // ShopPageCodeCardScreen.PlayScanFXAnimations — a first argument of 3 marks
        // a scan result whose status line should be read on the next tick
        private static void PlayScanFX_Postfix(object[] __args)
        {
            if (_instance == null || !_instance._active) return;
            if (__args == null || __args.Length == 0) return;
            // Convert.ToInt32 accepts an enum or integer argument, and any conversion failure is
            // swallowed. Example: a first argument of 3 sets the flag, while 1 or 2 leave it as it
            // was. Only Tick consumes the flag, so the status line is read on a later frame and
            // not inside the game's call.
            try { if (System.Convert.ToInt32(__args[0]) == 3) _instance._redeemResultPending = true; } catch { }
        }

        /// <summary>
        /// Entry point from the router. If the FTUE is highlighting a live element, only that
        /// element is exposed. Otherwise the full groups are built and default focus is placed, and
        /// the announcement is made either now or after the FTUE animation settles.
        /// </summary>
        public void OnEnter()
        {
            SubscribeToFtue();

            if (FTUEHook.FtueIsRunning)
            {
                var target = FTUEHook.FocusedElement;
                if (target != null && target.isActiveAndEnabled)
                {
                    RebuildForFtue();
                    return;
                }
            }

            RebuildGroups();
            if (_groups.Count == 0) return;
            _activeGroup = PickDefaultGroup();
            // Focus is set before Announce, because Announce reads from the active group.
            _groups[_activeGroup].FocusFirst(false, true);

            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }
            Announce();
        }

        /// <summary>
        /// Works like OnEnter, but keeps the previous active group when it is still a valid index.
        /// The structure snapshot taken in OnExit decides what is spoken: a changed layout
        /// re-announces, an unchanged one silently restores the saved row.
        /// </summary>
        public void OnResume()
        {
            if (FTUEHook.FtueIsRunning)
            {
                var target = FTUEHook.FocusedElement;
                if (target != null && target.isActiveAndEnabled)
                {
                    RebuildForFtue();
                    return;
                }
            }

            RebuildGroups();
            if (_groups.Count == 0) return;
            if (_activeGroup < 0 || _activeGroup >= _groups.Count)
                _activeGroup = PickDefaultGroup();
            _groups[_activeGroup].FocusFirst(false, true);
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }
            // Example: groups of 4, 6 and 2 items give "4,6,2". If the rewards group disappeared
            // in the meantime, the signature becomes "4,6" and the screen is announced again.
            if (StructureSignature() != _structureAtPause)
                Announce();
            else
                RestoreGroupFocus();
        }

        public void OnExit()
        {
            // A pending settlement wait is stopped so it cannot announce after the screen has been
            // left.
            CancelFtueSettlementWait();
            _structureAtPause = StructureSignature();
            _indexAtPause = _groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count
                ? _groups[_activeGroup].Index : -1;
        }

        /// <summary>
        /// Falls back to the navigator's current item when the saved index no longer fits. For
        /// example, a saved index 5 in a group that now holds 3 items refocuses instead.
        /// </summary>
        private void RestoreGroupFocus()
        {
            var nav = _groups[_activeGroup];
            if (_indexAtPause >= 0 && _indexAtPause < nav.Count) nav.FocusIndex(_indexAtPause, false, true);
            else nav.RefocusCurrent(false, true);
        }

        /// <summary>
        /// Does nothing on an empty screen. Otherwise it uses Announce, so after the first
        /// announcement only the focused item is repeated.
        /// </summary>
        public void RespeakAll()
        {
            if (_groups.Count == 0) return;
            Announce();
        }

        /// <summary>
        /// Format is "Shop|group|index|content". Example: "Shop|2|0|ShopPageCodeCardScreen|1|0". A
        /// missing controller gives the fixed "Shop|dead".
        /// </summary>
        public string StateSignature()
        {
            if (_controller == null) return "Shop|dead";
            int idx = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            return "Shop|" + _activeGroup + "|" + idx + "|" + ContentSig();
        }

        /// <summary>
        /// Runs every frame while the handler is current, and the order of steps matters. A lost
        /// controller deactivates the handler. An unfocused window ignores input. A content change
        /// rebuilds and ends the frame, so no key is applied to groups that no longer match the
        /// screen. After that the pending redeem line is spoken, and finally keys are routed.
        /// </summary>
        public void Tick()
        {
            if (_controller == null)
            {
                // With no controller there is nothing to navigate, so the handler removes itself
                // from the router.
                _active = false;
                _router.Deactivate(this);
                return;
            }
            if (!Application.isFocused) return;

            // sub-screen / page swaps rebuild the navigator (not while the FTUE runs)
            if (!FTUEHook.FtueIsRunning)
            {
                // Skipped during the FTUE, because RebuildGroups would replace the single
                // highlighted-element group.
                string sig = ContentSig();
                if (sig != _lastContentSig)
                {
                    _lastContentSig = sig;
                    OnContentChanged();
                    return;
                }
            }

            // redeem result line (reward name / failure message) — read once per scan
            if (_redeemResultPending)
                AnnounceRedeemResult();

            if (_groups.Count == 0) return;
            var g = _groups[_activeGroup];
            // While a text field has focus, arrow keys belong to the field, so moving into the
            // neighbouring group by arrow is disabled.
            bool tf = g.CurrentIsTextField;

            // Tab switches to the next group (wrapping) — on a text field Tab first
            // walks the group's own controls
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (tf)
                {
                    // Tab on a text field first tries to move within the group. Only when the
                    // index doesn't change, at the group's end, does it fall through to switching
                    // groups.
                    int before = g.Index;
                    if (shift) g.MovePrev(); else g.MoveNext();
                    if (g.Index != before) return; // moved within the group
                }
                if (_groups.Count > 1)
                {
                    // Wraps in both directions. With 4 groups, Shift+Tab from group 0 gives (0 - 1
                    // + 4) % 4 = 3, and Tab from group 3 gives (3 + 1 + 4) % 4 = 0.
                    _activeGroup = (_activeGroup + (shift ? -1 : 1) + _groups.Count) % _groups.Count;
                    // Entering the tab strip lands on the selected tab rather than the strip's
                    // first item.
                    if (_activeGroup == _tabGroupIndex) FocusActiveTab(speak: true);
                    else _groups[_activeGroup].FocusFirst(true, true);
                }
                return;
            }
            // at a group's top/bottom row an arrow move steps into the neighbouring
            // group (no wrapping); otherwise the group handles the keys itself
            if (!tf && Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && g.IsAtTopRow)
            {
                // The current column is passed on so that the group above is entered on its last
                // row at that column.
                int col = g.CurrentColumn;
                _activeGroup--;
                if (_activeGroup == _tabGroupIndex) FocusActiveTab(speak: true);
                else _groups[_activeGroup].FocusLastRow(col, true, true);
            }
            else if (!tf && Input.GetKeyDown(KeyCode.DownArrow) && _activeGroup < _groups.Count - 1 && g.IsAtBottomRow)
            {
                // Moving down never wraps: the bounds check stops the move at the last group, and
                // the key then goes to the group's own Tick.
                int col = g.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(col, true, true);
            }
            else g.Tick();
        }

        /// <summary>
        /// The first call speaks "Shop" plus the selected tab name (for tab name X: "Shop, X"; just
        /// "Shop" when there is no tab name) and then the focused item. Later calls only re-speak
        /// the current item.
        /// </summary>
        private void Announce()
        {
            if (_groups.Count == 0) return;
            if (!_hasAnnouncedAtAll)
            {
                string tab = ActiveTabName();
                string line = string.IsNullOrWhiteSpace(tab) ? Name : Name + ", " + tab;
                _router.Speech.Say(line, true);
                _groups[_activeGroup].FocusFirst(true, false);
                _hasAnnouncedAtAll = true;
            }
            else
            {
                _groups[_activeGroup].RefocusCurrent(true, true);
            }
        }

        /// <summary>
        /// Only item counts per group are compared, so a changed label with the same counts counts
        /// as the same structure.
        /// </summary>
        private string StructureSignature()
        {
            return string.Join(",", _groups.Select(g => g.Count));
        }

        /// <summary>
        /// Rebuilds every group from the live hierarchy in a fixed order: top navigation, then the
        /// tab strip, then the sub-screen content. The set called known collects selectables that
        /// are already grouped, so the catch-all extras group doesn't repeat them. _activeGroup is
        /// left alone here; callers reselect or clamp it afterwards.
        /// </summary>
        private void RebuildGroups()
        {
            _groups.Clear();
            _tabGroupIndex = -1;
            _firstContentGroupIndex = -1;
            _rewardsGroupIndex = -1;
            // With no controller the list stays empty, but the signature is refreshed so that Tick
            // doesn't keep seeing a change.
            if (_controller == null) { _lastContentSig = ContentSig(); return; }

            // 1) top navigation — the persistent nav buttons plus the settings button
            var known = new HashSet<Selectable>();
            var navButtons = new List<Selectable>();
            var topCtl = Object.FindAnyObjectByType<HUBTopController_L>();
            if (topCtl != null)
            {
                // Private fields are read by reflection, so a renamed field simply yields null and
                // that part of the group is left out.
                var groups = ReadField<List<PersistentNavButtonGroup>>(topCtl, "persistentNavButtons");
                if (groups != null)
                    foreach (var png in groups)
                    {
                        var b = png != null ? ReadField<Button>(png, "navButton") : null;
                        if (b != null && b.isActiveAndEnabled && b.IsInteractable())
                            navButtons.Add(b);
                    }
                var settingsXform = ReadField<Transform>(topCtl, "settingsButton");
                var settingsBtn = settingsXform != null ? settingsXform.GetComponent<Button>() : null;
                if (settingsBtn != null && settingsBtn.isActiveAndEnabled && settingsBtn.IsInteractable())
                    navButtons.Add(settingsBtn);
            }
            if (navButtons.Count > 0)
            {
                // Sorted before it is stored, so the group's item order follows screen position
                // rather than field order.
                var ordered = navButtons.OrderBy(s => ReadingOrder(s.transform)).ToList();
                foreach (var s in ordered) known.Add(s);
                AddGroup(ordered, UiLabels.TopNavLabel);
            }

            // 2) HUB Shop tabs, in reading order
            var tabs = _controller.GetComponentsInChildren<PageDragTab>(false)
                .Select(t => t.toggle)
                .Where(t => t != null && t.isActiveAndEnabled)
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            foreach (var s in tabs) known.Add(s);
            if (tabs.Count > 0)
            {
                // In radio mode the navigator treats the tab toggles as one exclusive choice.
                AddGroup(tabs, TabLabel, radioMode: true, groupName: "Shop section");
                _tabGroupIndex = _groups.Count - 1;
            }

            // 3) the visible sub-screen — redeem row, or product collections + extras
            var sub = ActiveSubScreen();
            var redeemSub = sub as ShopPageCodeCardScreen;
            if (redeemSub != null)
            {
                // field row + rewards: subscribe to the scanned-list event, then
                // split into two navigator groups
                SubscribeRedeem(redeemSub);
                // The subscription call above returns early for a list it is already watching, so
                // calling it on every rebuild adds no duplicate listeners. The input row and the
                // rewards are built from the same buttons but with disjoint handler filters.
                var ctls = RedeemInputControls(redeemSub);
                if (ctls.Count > 0)
                {
                    AddGroup(ctls, RedeemLabel, groupName: "Redeem a code");
                    // The redeem row becomes the default focus target when it has any controls;
                    // otherwise the rewards group takes that role.
                    if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
                }
                var rewardCtls = RedeemRewardControls(redeemSub);
                if (rewardCtls.Count > 0)
                {
                    AddGroup(rewardCtls, RedeemLabel, groupName: "Rewards");
                    _rewardsGroupIndex = _groups.Count - 1;
                    if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
                }
            }
            else if (sub != null)
            {
                // product grid: one group per active collection
                var gridGroups = new List<(float order, List<Selectable> items, string name)>();
                // Each collection is measured at its own transform, so whole collections are
                // ordered by position before they are added.
                foreach (var col in ActiveCollections(sub))
                {
                    var buttons = ProductButtons(col);
                    if (buttons.Count == 0) continue;
                    foreach (var b in buttons) known.Add(b);
                    gridGroups.Add((ReadingOrder(col.transform), buttons,
                        ShopLabels.CollectionTitle(col)));
                }

                // 4) the sub-screen's remaining controls in one extra group; all
                // groups are then sorted by reading order
                var extras = ExtrasUnder(sub, known);
                // The extras group is positioned by its first control, which is already the
                // topmost control after ExtrasUnder sorts.
                if (extras.Count > 0)
                    gridGroups.Add((ReadingOrder(extras[0].transform), extras, ExtrasGroupName(sub)));

                // Because y is weighted by 10000, a collection at y=2 (order -20000) sorts before
                // an extras group at y=1 (order -10000).
                gridGroups.Sort((a, b) => a.order.CompareTo(b.order));
                foreach (var grp in gridGroups)
                {
                    AddGroup(grp.items, groupName: grp.name);
                    if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
                }
            }
            _lastContentSig = ContentSig();
        }

        // during the FTUE: one group holding just the highlighted element
        private void RebuildForFtue()
        {
            // Any pending settlement wait is cancelled first, because the screen is about to
            // expose different content.
            CancelFtueSettlementWait();
            _groups.Clear();
            _activeGroup = -1;
            _tabGroupIndex = -1;
            _firstContentGroupIndex = -1;
            // The signature is cleared so that once the FTUE ends, Tick treats the page as
            // new content and rebuilds the full groups.
            _lastContentSig = string.Empty;
            var target = FTUEHook.FocusedElement;
            _lastFtueTarget = target;
            if (target == null || !target.isActiveAndEnabled) return;
            AddGroup(new List<Selectable> { target });
            _activeGroup = 0;
            // A toggle target is handled in radio mode, as it would be inside the tab strip.
            _groups[0].RadioToggleMode = target is Toggle;
            _groups[0].FocusFirst(true, true);
        }

        // prefer the first content group, then the tab strip, then whatever is first
        private int PickDefaultGroup()
        {
            // The tab strip is the fallback when no content group exists, for example on a
            // sub-screen with no products. Index 0 is the last resort.
            if (_firstContentGroupIndex >= 0 && _firstContentGroupIndex < _groups.Count) return _firstContentGroupIndex;
            if (_tabGroupIndex >= 0 && _tabGroupIndex < _groups.Count) return _tabGroupIndex;
            return 0;
        }

        // ---- dynamic-content watch (sub-screen, page and product count) --------
        private string ContentSig()
        {
            // Fingerprint made of the shown sub-screen type, the current drag page and the active
            // product count, for example "ShopPageExpansionsScreen|2|12". It is "none" when no
            // sub-screen is shown, and the page stays -1 if reading it throws.
            var sub = ActiveSubScreen();
            if (sub == null) return "none";
            int page = -1;
            try
            {
                var pdm = _controller != null && _controller.builder != null
                    ? _controller.builder.GetPageDragManager() : null;
                if (pdm != null) page = pdm.currentPage;
            }
            catch { }
            int cards = sub.GetComponentsInChildren<ShopProductController>(false).Length;
            return sub.GetType().Name + "|" + page + "|" + cards;
        }

        /// <summary>
        /// Keeps the same group index across a rebuild where possible. The clamp pulls it back in
        /// range, so index 4 with only 3 groups becomes 2. With no previous group, the default
        /// group is used.
        /// </summary>
        private void OnContentChanged()
        {
            int prevGroupIndex = _activeGroup;

            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            _activeGroup = Mathf.Clamp(prevGroupIndex < 0 ? PickDefaultGroup() : prevGroupIndex,
                0, _groups.Count - 1);
            if (_activeGroup == _tabGroupIndex)
                FocusActiveTab(speak: false);
            else
                _groups[_activeGroup].RefocusCurrent(false, true);
        }

        /// <summary>
        /// Focuses the toggle that is on. If none is on, or the items aren't toggles, it takes the
        /// first tab.
        /// </summary>
        private void FocusActiveTab(bool speak)
        {
            if (_tabGroupIndex < 0 || _tabGroupIndex >= _groups.Count) return;
            var nav = _groups[_tabGroupIndex];
            for (int i = 0; i < nav.Items.Count; i++)
            {
                var t = nav.Items[i] as Toggle;
                if (t != null && t.isOn) { nav.FocusIndex(i, speak, true); return; }
            }
            nav.FocusFirst(speak, true);
        }

        // the shown ShopPageSubScreen — the PageDragManager's current screen
        private ShopPageSubScreen ActiveSubScreen()
        {
            // Any exception along the builder path is treated as "no sub-screen", so callers only
            // need a null check.
            if (_controller == null) return null;
            try
            {
                var builder = _controller.builder;
                var dm = builder != null ? builder.GetPageDragManager() : null;
                var go = dm != null ? dm.GetCurrentScreen() : null;
                return go != null ? go.GetComponent<ShopPageSubScreen>() : null;
            }
            catch { return null; }
        }

        // active product collections that hold at least one product, in reading order
        private static List<ShopProductCollection> ActiveCollections(Component sub)
        {
            // Collections without an active product are dropped here, so they never produce an
            // empty navigator group.
            return sub.GetComponentsInChildren<ShopProductCollection>(false)
                .Where(c => c != null && c.gameObject.activeInHierarchy)
                .Where(c => c.GetComponentsInChildren<ShopProductController>(false).Length > 0)
                .OrderBy(c => ReadingOrder(c.transform))
                .ToList();
        }

        // a collection's product cards: each card's first active button, in reading order
        private static List<Selectable> ProductButtons(ShopProductCollection col)
        {
            // Takes one entry per card: the first active Button in the card's hierarchy order.
            // Cards without an enabled button are skipped, and the result is re-sorted by screen
            // position.
            var items = new List<Selectable>();
            foreach (var prod in col.GetComponentsInChildren<ShopProductController>(false))
            {
                var b = prod.GetComponentInChildren<Button>(false);
                if (b != null && b.isActiveAndEnabled) items.Add(b);
            }
            return items.OrderBy(s => ReadingOrder(s.transform)).ToList();
        }

        // sub-screen controls minus product cards and minus controls already grouped
        private static List<Selectable> ExtrasUnder(Component sub, HashSet<Selectable> known)
        {
            // Keeps only buttons, toggles and input fields that are active, not already grouped
            // and not inside a product card. Product-card controls are excluded through their
            // parent even when ProductButtons didn't pick them.
            return sub.GetComponentsInChildren<Selectable>(includeInactive: false)
                .Where(s => s is Button || s is Toggle || s is TMP_InputField || s is InputField)
                .Where(s => s.isActiveAndEnabled)
                .Where(s => !known.Contains(s))
                .Where(s => s.GetComponentInParent<ShopProductController>() == null)
                // non-interactable series-selector filters stay out
                .Where(s => !IsHiddenSeriesFilter(s))
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
        }

        private static bool IsHiddenSeriesFilter(Selectable s)
        {
            // A control counts as a hidden filter only if it sits under an
            // ExpandableSeriesSelector and is not interactable. Interactable filters stay.
            return s.GetComponentInParent<ExpandableSeriesSelector>() != null && !s.IsInteractable();
        }

        private static string ExtrasGroupName(Component sub)
        {
            // Names the extras group by sub-screen type: "Choose set" on the expansions screen,
            // "More" everywhere else.
            return sub is ShopPageExpansionsScreen ? "Choose set" : "More";
        }

        // ---- Redeem (ShopPageCodeCardScreen) ------------------------------------
        // field, then the submit button, then remaining buttons with a letter label
        // or the clear handler, in reading order; delete/collect-all/camera excluded
        private static List<Selectable> RedeemInputControls(ShopPageCodeCardScreen redeem)
        {
            // The submit button goes directly after the field, whatever its position on screen;
            // list.Contains then skips it in the ordered loop. Icon-only buttons with neither
            // letter text nor the clear handler are left out.
            var list = new List<Selectable>();
            var field = ReadField<TMP_InputField>(redeem, "_scanResultInputField");
            if (field != null && field.isActiveAndEnabled) list.Add(field);
            var buttons = redeem.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .ToList();
            var submit = buttons.FirstOrDefault(b => HasHandler(b, "OnClickSubmitButton"));
            if (submit != null) list.Add(submit);
            foreach (var b in buttons.OrderBy(b => ReadingOrder(b.transform)))
            {
                if (list.Contains(b)) continue;
                if (HasHandler(b, "OnClickDeleteIcon") || HasHandler(b, "OnClickCollectAllButton")
                    || HasHandler(b, "OnClickCameraToggle")) continue;
                if (HasLetterText(b) || HasHandler(b, "OnClickClearInputField"))
                    list.Add(b);
            }
            return list;
        }

        // rewards: per-item remove buttons in reading order, then COLLECT ALL
        private static List<Selectable> RedeemRewardControls(ShopPageCodeCardScreen redeem)
        {
            // The remove buttons follow screen order, and COLLECT ALL is always appended last even
            // if it sits above them. With no scanned items the list can be empty, and then no
            // Rewards group is created.
            var list = new List<Selectable>();
            var buttons = redeem.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .ToList();
            foreach (var b in buttons.OrderBy(b => ReadingOrder(b.transform)))
                if (HasHandler(b, "OnClickDeleteIcon")) list.Add(b);
            var collect = buttons.FirstOrDefault(b => HasHandler(b, "OnClickCollectAllButton"));
            if (collect != null) list.Add(collect);
            return list;
        }

        // name + "remove" for a button inside a scanned list item; default label otherwise
        private static string RedeemLabel(Selectable s)
        {
            // Buttons inside a scanned list item are labelled after their reward, with a generic
            // label when the header is blank. All other controls use the navigator's default
            // label.
            var item = s.GetComponentInParent<ScannedCardListViewItem>();
            if (item != null)
            {
                string name = SafeGiftName(item);
                if (!string.IsNullOrWhiteSpace(name)) return name + ", remove";
                return "Scanned code, remove";
            }
            return KeyboardNavigator.DefaultLabel(s);
        }

        // the item's reward header text
        private static string SafeGiftName(ScannedCardListViewItem item)
        {
            try
            {
                // The header is read by reflection. A missing field, empty text or an exception
                // all give null, so the caller's fallback applies.
                var txt = ReadField<LocText>(item, "_rewardHeaderTextView");
                string t = txt != null ? txt.CurrentText : null;
                return string.IsNullOrWhiteSpace(t) ? null : t.Trim();
            }
            catch { return null; }
        }

        // onListUpdated subscription; the listener compares the count to tell
        // whether a reward was added
        private void SubscribeRedeem(ShopPageCodeCardScreen redeem)
        {
            // Returns early when it is already attached to the same list instance. A different
            // list first has the old listener removed, and the baseline count is taken at
            // subscribe time.
            var list = ReadField<ScannedCardListView>(redeem, "_scannedCardListView");
            if (list == null || ReferenceEquals(list, _redeemList)) return;
            UnsubscribeRedeem();
            _redeemList = list;
            _redeemListener = OnScannedListUpdated;
            // A failing AddListener is swallowed, so the screen still works, just without live
            // rebuilds.
            try { list.onListUpdated.AddListener(_redeemListener); } catch { }
            _lastScannedCount = list.count;
        }

        private void UnsubscribeRedeem()
        {
            // References are cleared even if removal throws, so the next SubscribeRedeem starts
            // fresh.
            if (_redeemList != null && _redeemListener != null)
            {
                try { _redeemList.onListUpdated.RemoveListener(_redeemListener); } catch { }
            }
            _redeemList = null;
            _redeemListener = null;
        }

        /// <summary>
        /// Example: with a baseline of 1, an update with count 2 counts as an addition, so focus
        /// jumps to the Rewards group and "Reward added" is spoken. A later update with count 1
        /// just rebuilds and refocuses the current group quietly.
        /// </summary>
        private void OnScannedListUpdated()
        {
            if (!_active || _controller == null) return;
            if (!(ActiveSubScreen() is ShopPageCodeCardScreen)) return; // unsubscribing is Deactivate_Postfix's job
            int count = _redeemList != null ? _redeemList.count : 0;
            bool added = count > _lastScannedCount;
            _lastScannedCount = count;

            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            if (added && _rewardsGroupIndex >= 0 && _rewardsGroupIndex < _groups.Count)
            {
                _activeGroup = _rewardsGroupIndex;
                _router.Speech.Say("Reward added", true);
                _groups[_activeGroup].FocusFirst(true, false);
                return;
            }
            if (_activeGroup < 0 || _activeGroup >= _groups.Count)
                _activeGroup = PickDefaultGroup();
            _groups[_activeGroup].RefocusCurrent(false, true);
        }

        // the game's localized status line, read as-is once per scan
        private void AnnounceRedeemResult()
        {
            // The flag is cleared before any lookup, so each scan result is read at most once,
            // even when no text is found.
            _redeemResultPending = false;
            var redeem = ActiveSubScreen() as ShopPageCodeCardScreen;
            if (redeem == null) return;
            string text = null;
            try
            {
                var msg = ReadField<LocText>(redeem, "_codeStatusMessage");
                string t = msg != null ? msg.CurrentText : null;
                text = string.IsNullOrWhiteSpace(t) ? null : t.Trim();
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(text)) _router.Speech.Say(text, true);
        }

        // true if any persistent onClick entry targets the named method
        private static bool HasHandler(Button b, string method)
        {
            // Only persistent (inspector-set) onClick entries are checked. Listeners added at
            // runtime are not seen by this test.
            if (b == null) return false;
            int count = b.onClick.GetPersistentEventCount();
            for (int i = 0; i < count; i++)
                if (b.onClick.GetPersistentMethodName(i) == method) return true;
            return false;
        }

        // true if any active text under the control contains a letter
        private static bool HasLetterText(Selectable s)
        {
            // Text made only of digits, symbols or whitespace returns false, so such buttons don't
            // count as labelled.
            foreach (var t in s.GetComponentsInChildren<TMP_Text>(false))
            {
                string txt = t.text;
                if (string.IsNullOrEmpty(txt)) continue;
                foreach (char c in txt) if (char.IsLetter(c)) return true;
            }
            return false;
        }

        // tab name for the announcement — the selected PageDragTab's loc key ->
        // localized text, with the TMP child as fallback
        private string ActiveTabName()
        {
            // Uses the first toggled-on tab. A localization result containing "(Missing)" is
            // treated as unresolved and falls back to the tab's TMP text.
            if (_controller == null) return null;
            foreach (var pdt in _controller.GetComponentsInChildren<PageDragTab>(false))
            {
                if (pdt.toggle == null || !pdt.toggle.isOn) continue;
                string key = pdt.GetLocTextID();
                if (!string.IsNullOrEmpty(key))
                {
                    string loc = LocalizationManager.Instance?.GetString(key);
                    if (!string.IsNullOrWhiteSpace(loc) && !loc.Contains("(Missing)")) return loc;
                }
                var t = pdt.GetComponentInChildren<TMP_Text>(false);
                return t != null && !string.IsNullOrEmpty(t.text) ? t.text : null;
            }
            return null;
        }

        /// <summary>
        /// AllowTab is off because Tick owns Tab for switching groups. Every group's back action
        /// opens the overflow menu.
        /// </summary>
        private void AddGroup(List<Selectable> items,
                              KeyboardNavigator.LabelResolver resolver = null,
                              bool radioMode = false, string groupName = null)
        {
            var nav = new KeyboardNavigator(_router.Speech)
            {
                AllowTab = false,
                RadioToggleMode = radioMode,
                GroupName = groupName
            };
            nav.SetItems(items, resolver);
            nav.OnBack = OpenOverflowMenu;
            _groups.Add(nav);
            // log the GameObject names of the group's items
            string names = string.Join(", ", items.Take(20).Select(s => s != null ? s.gameObject.name : "<null>"));
            // Only the first 20 names are logged. For example, 25 items log 20 names followed by "
            // (+5 more)".
            string more = items.Count > 20 ? " (+" + (items.Count - 20) + " more)" : string.Empty;
            Log.Info("Shop group " + _groups.Count + " [" + (groupName ?? "-") + "]: "
                + items.Count + " items — " + names + more);
        }

        // ---- label resolvers ---------------------------------------
        // tab label: the PageDragTab's localized loc key, else its text, else the
        // object name; plus the selected state
        private static string TabLabel(Selectable s)
        {
            // Label is the name plus state, e.g. "X, selected". ", unavailable" is added only when
            // the tab is neither interactable nor selected.
            string name = null;
            var pdt = s.GetComponent<PageDragTab>();
            if (pdt != null)
            {
                string key = pdt.GetLocTextID();
                if (!string.IsNullOrEmpty(key))
                {
                    string loc = LocalizationManager.Instance?.GetString(key);
                    if (!string.IsNullOrWhiteSpace(loc) && !loc.Contains("(Missing)")) name = loc;
                }
            }
            if (string.IsNullOrEmpty(name))
            {
                var t = s.GetComponentInChildren<TMP_Text>(includeInactive: false);
                name = (t != null && !string.IsNullOrEmpty(t.text)) ? t.text : s.gameObject.name;
            }
            var toggle = s as Toggle;
            bool selected = toggle != null && toggle.isOn;
            string state = selected ? "selected" : "not selected";
            return s.interactable || selected ? name + ", " + state : name + ", " + state + ", unavailable";
        }

        // FTUE subscription: the focused-element change event is the rebuild trigger
        private void SubscribeToFtue()
        {
            // The flag stops repeated OnEnter calls from stacking event handlers.
            if (_subscribedToFtue) return;
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        private void OnFtueFocusChanged()
        {
            // Ignores the event when the screen is inactive or the highlighted element hasn't
            // changed, and rebuilds only while the FTUE is still running.
            if (!_active || _controller == null) return;
            if (FTUEHook.FocusedElement == _lastFtueTarget) return;
            if (FTUEHook.FtueIsRunning) RebuildForFtue();
        }

        // waits for the FTUE to settle before announcing the screen
        private void StartFtueSettlementWait()
        {
            // Restarting cancels any earlier wait, so at most one wait runs for this handler.
            CancelFtueSettlementWait();
            _ftueWaitCoroutine = AnywhereCoroutine.Instance.unmanaged.StartCoroutine(WaitForFtueToSettle());
        }

        private void CancelFtueSettlementWait()
        {
            // Stops only a wait that is still running; the handle is cleared so the coroutine is
            // never stopped twice.
            if (_ftueWaitCoroutine == null) return;
            AnywhereCoroutine.Instance.unmanaged.StopCoroutine(_ftueWaitCoroutine);
            _ftueWaitCoroutine = null;
        }

        /// <summary>
        /// The loop ends as soon as the FTUE stops, the animator is missing or it becomes enabled.
        /// The extra frame comes after that. The announcement is made only if the screen is still
        /// active and has groups.
        /// </summary>
        private IEnumerator WaitForFtueToSettle()
        {
            // wait while the FTUE manager's Animator is still disabled, then one more frame
            FTUEManager ftue = ManagerSingleton<FTUEManager>.instance;
            Animator animator = ftue != null ? ftue.GetComponent<Animator>() : null;
            while (FTUEHook.FtueIsRunning && animator != null && !animator.enabled)
                yield return null;
            yield return null;
            // another speech owner has claimed the FTUE state — leave the announcement to it
            if (FTUEHook.FtueSpeechClaimingStateActive)
            {
                // Both exits clear the handle, so a later cancel doesn't try to stop a coroutine
                // that has already finished.
                _ftueWaitCoroutine = null;
                yield break;
            }
            _ftueWaitCoroutine = null;
            if (_active && _groups.Count > 0) Announce();
        }

        // reads a field (public or private) off any base in the instance's hierarchy
        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks the base types because a private field declared on a base class is not
            // returned by GetField on the derived type. A missing field, or a value of another
            // type, gives null.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var fi = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fi != null) return fi.GetValue(instance) as T;
            }
            return null;
        }

        /// <summary>
        /// Opening is attempted only; TryOpen on the overflow menu handles whether it can open.
        /// </summary>
        private static void OpenOverflowMenu() { HUBOverflowMenuScreen.TryOpen(); }

        // document order: top-to-bottom rows, left-to-right within a row
        private static float ReadingOrder(Transform t)
        {
            // Higher y sorts first, and then smaller x. For example, (x=100, y=50) gives -499900
            // and (x=10, y=40) gives -399990, so the first one comes earlier. A one-unit
            // difference in y outweighs any x gap below 10000.
            var p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}
