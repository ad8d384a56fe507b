/*
 * Gives keyboard and speech access to the game's home/Play screen by patching the play screen
 * controller's OnActivate and OnDeactivate with Harmony postfixes, which hand one shared handler
 * to the screen router. On entry and on every detected content change, the handler rebuilds an
 * ordered list of navigation groups from the live UI: the top nav, the mode tabs, the selected
 * mode's main content and the leftover bottom row. Tick polls a content signature to spot UI
 * changes, moves between groups with Tab and the arrow keys, and arms a deferred "dive" into the
 * main content when the content is not ready yet. While a first-time tutorial (FTUE) holds focus,
 * the layout collapses to a single group for the focused element. A coroutine then waits for the
 * tutorial to settle before it decides whether to announce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MatchLogic;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Coroutines;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using TPCI.UI.MenuCarousel;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// HUB home / Play landing controller. Groups: top nav, mode tabs (when present),
    /// the selected mode's main content and the bottom row.
    /// </summary>
    internal sealed class HUBHomeScreen : IScreenHandler
    {
        /// <summary>
        /// Static handle that lets the static Harmony postfixes reach the handler; the constructor
        /// sets it, so the most recently constructed instance wins.
        /// </summary>
        private static HUBHomeScreen _instance;

        private readonly ScreenRouter _router;
        /// <summary>
        /// Ordered navigation groups; Tab and Up/Down walk this order. _activeGroup, _tabGroupIndex
        /// and _mainGroupIndex are indices into it and are reset on every rebuild.
        /// </summary>
        private readonly List<INavSection> _groups = new List<INavSection>();

        private HUBPlayScreenController _controller;
        private bool _active;
        /// <summary>
        /// Stays -1 until a group is chosen; OnResume and OnContentChanged pick a default again
        /// when it falls out of range.
        /// </summary>
        private int _activeGroup = -1;
        /// <summary>
        /// Tick compares this against ContentSig each frame and rebuilds on a mismatch. Every
        /// rebuild stores the new value so the rebuild itself does not trigger another one.
        /// </summary>
        private string _lastContentSig = string.Empty;
        /// <summary>
        /// Set in OnExit. OnResume compares it with the current group counts to choose between a
        /// silent focus restore and a full announcement.
        /// </summary>
        private string _structureAtPause = string.Empty;
        private int _indexAtPause = -1;
        private LearningLabSection _llSection;
        private BnbPlaySection _bnbSection;
        /// <summary>
        /// Armed by Down or Enter on the tab group while the main content is not ready. Any other
        /// group move clears it, and TryCompleteDive finishes it from Tick.
        /// </summary>
        private bool _pendingEnterContent;
        private int _tabGroupIndex = -1;
        private int _mainGroupIndex = -1;
        /// <summary>
        /// Cached on each rebuild so ContentSig can find the selected tab without searching the
        /// hierarchy every frame.
        /// </summary>
        private PageDragTab[] _modeTabs;
        private bool _hasAnnouncedAtAll;
        /// <summary>
        /// The element the single-element FTUE layout was built for. OnFtueFocusChanged uses it to
        /// skip redundant rebuilds; null means the normal layout is in use.
        /// </summary>
        private Selectable _lastFtueTarget;
        private bool _subscribedToFtue;
        private Coroutine _ftueWaitCoroutine;

        // True while the Learn To Play mode is selected.
        private static bool LearnModeSelected =>
            HUBGameModeController.gameplayType == GameplayType.LearnToPlayLessons;

        public string Name => "Home";

        /// <summary>
        /// Constructed once from Install. It registers itself as _instance and listens for Learning
        /// Lab level changes.
        /// </summary>
        public HUBHomeScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // The handler filters events itself and only acts while active with the Learning Lab
            // group current.
            LearningLabSection.LevelChanged += OnLearningLabLevelChanged;
        }

        // =====================================================================
        // Install
        // =====================================================================

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores the instance in _instance, so the new object does not need to
            // be kept here.
            new HUBHomeScreen(router);

            // AccessTools looks the method up by name, including non-public members. If it can't
            // be found, nothing is patched and the handler is never activated.
            MethodInfo activate = AccessTools.Method(typeof(HUBPlayScreenController), "OnActivate");
            if (activate == null)
            {
                Log.Error("HUBHomeScreen: could not resolve HUBPlayScreenController.OnActivate");
                return;
            }
            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(
                    typeof(HUBHomeScreen), nameof(Activate_Postfix))));

            // The deactivation patch is optional. Without it, deactivation only happens through
            // Tick's null-controller check.
            MethodInfo deactivate = AccessTools.Method(typeof(HUBPlayScreenController), "OnDeactivate");
            if (deactivate != null)
            {
                harmony.Patch(deactivate,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(HUBHomeScreen), nameof(Deactivate_Postfix))));
            }

            Log.Info("HUBHomeScreen installed");
        }

        /// <summary>
        /// Runs after every OnActivate. It always records the latest controller, but calls the
        /// router only on the inactive-to-active change, so repeated activations don't re-enter the
        /// screen.
        /// </summary>
        private static void Activate_Postfix(HUBPlayScreenController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(HUBPlayScreenController __instance)
        {
            // Ignores deactivation of any controller other than the one being tracked, so a stale
            // instance can't close the live screen.
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        // =====================================================================
        // IScreenHandler
        // =====================================================================

        public void OnEnter()
        {
            // Subscribes before branching, because both the FTUE layout and the normal layout rely
            // on focus-change events.
            SubscribeToFtue();

            // The FTUE layout is used only when a focused element exists and is active; otherwise
            // the normal groups are built even during an FTUE.
            if (FTUEHook.FtueIsRunning
                && FTUEHook.FocusedElement is { isActiveAndEnabled: true })
            {
                RebuildForFtue();
                return;
            }

            RebuildGroups();
            if (_groups.Count == 0) return;
            _activeGroup = PickDefaultGroup();
            // Focus is placed silently here. The spoken announcement comes from Announce or from
            // the settlement wait, so it isn't spoken twice.
            FocusDefaultGroup(announce: false, interruptPrior: true);
            // An FTUE step may claim speech for itself; give it a moment to settle
            // before deciding whether to announce.
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }
            Announce();
        }
        /// <summary>
        /// The tab group focuses the currently selected tab rather than its first item; other
        /// groups start at their first element.
        /// </summary>
        private void FocusDefaultGroup(bool announce, bool interruptPrior)
        {
            if (_activeGroup == _tabGroupIndex) FocusActiveTab(announce, interruptPrior);
            else if (_activeGroup >= 0 && _activeGroup < _groups.Count)
                _groups[_activeGroup].FocusFirst(announce, interruptPrior);
        }

        /// <summary>
        /// Re-entry after another screen was on top. It follows the same FTUE check as OnEnter but
        /// keeps the previous group when that index is still valid.
        /// </summary>
        public void OnResume()
        {
            if (FTUEHook.FtueIsRunning
                && FTUEHook.FocusedElement is { isActiveAndEnabled: true })
            {
                RebuildForFtue();
                return;
            }

            RebuildGroups();
            if (_groups.Count == 0) return;
            if (_activeGroup < 0 || _activeGroup >= _groups.Count)
                _activeGroup = PickDefaultGroup();
            // Places a current item silently first, so either outcome below (re-announce or silent
            // restore) has a focused element to work from.
            _groups[_activeGroup].FocusFirst(false);
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }
            // The structure is the group counts joined, such as "3,4,2". Any difference from the
            // value saved in OnExit means the layout changed, so the screen re-announces instead
            // of restoring the old index.
            if (StructureSignature() != _structureAtPause) { Announce(); return; }
            RestoreGroupFocus();
        }

        public void OnExit()
        {
            CancelFtueSettlementWait();
            // Captures the layout and the position within the active group for OnResume to compare
            // against.
            _structureAtPause = StructureSignature();
            _indexAtPause = _groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count
                ? _groups[_activeGroup].Index : -1;
        }

        /// <summary>
        /// Only a KeyboardNavigator can restore a saved index. Other sections, or an index that no
        /// longer fits (for example 5 in a group of 3), fall back to RefocusCurrent.
        /// </summary>
        private void RestoreGroupFocus()
        {
            INavSection sec = _groups[_activeGroup];
            if (sec is KeyboardNavigator nav && _indexAtPause >= 0 && _indexAtPause < nav.Count)
                nav.FocusIndex(_indexAtPause, announce: false);
            else sec.RefocusCurrent(false);
        }

        public void RespeakAll()
        {
            if (_groups.Count == 0) return;
            Announce();
        }
        /// <summary>
        /// A signature such as "Home|1|2|3,4,2" (group, index, structure), or "Home|dead" once the
        /// controller is gone.
        /// </summary>
        public string StateSignature()
        {
            if (_controller == null) return "Home|dead";
            int idx = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            return $"Home|{_activeGroup}|{idx}|{StructureSignature()}";
        }

        /// <summary>
        /// The steps run in order: check the controller, check window focus, poll for content
        /// changes, complete a pending dive, then handle keys. Each earlier step that acts returns,
        /// so keys are handled against up-to-date groups on the next frame.
        /// </summary>
        public void Tick()
        {
            if (_controller == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }

            // While the game window is unfocused, neither polling nor key handling happens.
            if (!Application.isFocused) return;

            // During a forced FTUE there is no content sig / dive-in polling: those
            // serve normal navigation, and FTUEHook.FocusedElementChanged already
            // triggers the rebuild while the FTUE holds focus.
            if (!FTUEHook.FtueIsRunning)
            {
                string sig = ContentSig();
                if (sig != _lastContentSig)
                {
                    _lastContentSig = sig;
                    OnContentChanged();
                    return;
                }
                // Completing a dive consumes the frame, so the same key press is not also handled
                // by a group.
                if (_pendingEnterContent && TryCompleteDive()) return;
            }

            if (_groups.Count == 0) return;

            // Tab / shift+tab: keyboard switching group.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                _pendingEnterContent = false;
                if (_groups.Count > 1)
                {
                    bool backwards = Input.GetKey(KeyCode.LeftShift)
                                     || Input.GetKey(KeyCode.RightShift);
                    // Wraps in both directions. With 3 groups and group 0 active, Shift+Tab gives
                    // (0 - 1 + 3) % 3 = 2.
                    _activeGroup = (_activeGroup + (backwards ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(true);
                }
                return;
            }

            INavSection active = _groups[_activeGroup];
            // Up leaves a group only from its top row. The column is carried so the group above
            // can land on the matching column of its last row.
            if (Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && active.IsAtTopRow)
            {
                _pendingEnterContent = false;
                int column = active.CurrentColumn;
                _activeGroup--;
                // Entering the tab group ignores the column and lands on the selected tab.
                if (_activeGroup == _tabGroupIndex) FocusActiveTab(true);
                else _groups[_activeGroup].FocusLastRow(column, announce: true);
                return;
            }
            // In Learn To Play the level panel may not be showing yet; arm the dive
            // and let TryCompleteDive finish it once the panel is up.
            if (Input.GetKeyDown(KeyCode.DownArrow) && active.IsAtBottomRow
                && _activeGroup == _tabGroupIndex && LearnModeSelected
                && !LearningLabSection.IsShowing)
            {
                _pendingEnterContent = true;
                return;
            }
            // Down from the bottom row enters the next group's first row, keeping the column when
            // possible.
            if (Input.GetKeyDown(KeyCode.DownArrow)
                && _activeGroup < _groups.Count - 1
                && active.IsAtBottomRow)
            {
                _pendingEnterContent = false;
                int column = active.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(column, announce: true);
                return;
            }

            // Enter on a mode tab: if the focused tab is already selected and its
            // content is ready, dive straight into the main group. Otherwise activate
            // the tab and let TryCompleteDive finish the entry once ready.
            bool activate = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            // Enter is intercepted only on the tab group, and only when that group is a
            // KeyboardNavigator.
            if (_activeGroup == _tabGroupIndex && activate && active is KeyboardNavigator nav)
            {
                // Dives straight in only when the focused tab is already on, the built main group
                // matches the selected mode, and the mode's intro animation has finished.
                if (nav.Current is Toggle t && t.isOn
                    && ContentSectionReady() && TransitionSettled())
                {
                    _pendingEnterContent = false;
                    _activeGroup = _mainGroupIndex;
                    _groups[_activeGroup].FocusFirstRow(preferredColumn: -1, announce: true);
                    return;
                }
                else
                {
                    // Either this tab's content isn't open yet, or its animation
                    // is still playing out. Defer the same way the Down-arrow dive
                    // does, so TryCompleteDive finishes the entry.
                    nav.Activate(false);
                    _pendingEnterContent = true;
                    return;
                }
            }

            // Keys not handled above go to the active group's own navigation.
            active.Tick();
        }

        // =====================================================================
        // Announce / rebuild
        // =====================================================================

        private void Announce()
        {
            // The first call speaks the screen name and focuses the default group without
            // interrupting that speech; later calls only re-read the current position.
            if (_groups.Count == 0) return;
            // The first Announce speaks the screen name, then the default group
            // without interrupting it. Later ones re-read the current position.
            if (!_hasAnnouncedAtAll)
            {
                _router.Speech.Say(Name, true);
                FocusDefaultGroup(announce: true, interruptPrior: false);
                _hasAnnouncedAtAll = true;
                return;
            }
            _groups[_activeGroup].RefocusCurrent(announce: true);
        }

        /// <summary>
        /// Uses group sizes only, so changes that keep every size the same are not seen here;
        /// ContentSig covers those.
        /// </summary>
        private string StructureSignature() => string.Join(",", _groups.Select(g => g.Count));

        /// <summary>
        /// Builds groups in a fixed order: top nav, tabs, main content, bottom row. The `known` set
        /// keeps any element from appearing in two groups. All indices and section references are
        /// cleared first so no stale index survives.
        /// </summary>
        private void RebuildGroups()
        {
            _groups.Clear();
            _tabGroupIndex = -1;
            _mainGroupIndex = -1;
            _llSection = null;
            _bnbSection = null;
            // With no controller the list stays empty, but the signature is refreshed so Tick
            // doesn't keep rebuilding.
            if (_controller == null) { _lastContentSig = ContentSig(); return; }

            HUBGameModeController modes = ReadField<HUBGameModeController>(_controller, "gameModeController");
            _modeTabs = modes != null ? modes.GetComponentsInChildren<PageDragTab>(false) : null;

            // Anything placed in a group is kept out of later groups so it's not
            // announced twice.
            HashSet<Selectable> known = new HashSet<Selectable>();

            // Top nav: persistent nav buttons plus the settings button, in
            // reading order.
            HUBTopController_L topNav = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topNav != null)
            {
                List<Selectable> top = new List<Selectable>();
                List<PersistentNavButtonGroup> groupCfg =
                    ReadField<List<PersistentNavButtonGroup>>(topNav, "persistentNavButtons");
                if (groupCfg != null)
                {
                    foreach (PersistentNavButtonGroup cfg in groupCfg)
                    {
                        // ReadField reads possibly private fields by name; a missing field or null
                        // entry yields null and that button is skipped.
                        Button b = cfg != null ? ReadField<Button>(cfg, "navButton") : null;
                        if (b != null && b.isActiveAndEnabled && b.IsInteractable())
                            top.Add(b);
                    }
                }
                Transform settingsT = ReadField<Transform>(topNav, "settingsButton");
                Button settings = settingsT != null ? settingsT.GetComponent<Button>() : null;
                if (settings != null && settings.isActiveAndEnabled && settings.IsInteractable())
                    top.Add(settings);

                if (top.Count > 0)
                {
                    // Sorted top to bottom, then left to right, by world position (see
                    // ReadingOrder).
                    List<Selectable> ordered = top.OrderBy(s => ReadingOrder(s.transform)).ToList();
                    foreach (Selectable s in ordered) known.Add(s);
                    AddGroup(ordered, UiLabels.TopNavLabel);
                }
            }

            // Mode tabs, sorted left to right.
            if (modes != null)
            {
                // Each tab is represented by its toggle; inactive toggles are dropped and the rest
                // are sorted left to right.
                List<Selectable> tabs = modes.GetComponentsInChildren<PageDragTab>(false)
                    .Select(t => t.toggle)
                    .Where(t => t != null && t.isActiveAndEnabled)
                    .Cast<Selectable>()
                    .OrderBy(s => ReadingOrder(s.transform))
                    .ToList();
                foreach (Selectable s in tabs) known.Add(s);
                if (tabs.Count > 0)
                {
                    // Radio mode and the "Game mode" name apply to this group; its index drives
                    // the tab-specific Enter, Up and focus logic.
                    AddGroup(tabs, TabLabel, radioMode: true, groupName: "Game mode");
                    _tabGroupIndex = _groups.Count - 1;
                }
            }

            // Bottom elements row, only while it is visible.
            Transform bottomT = null;
            if (modes != null)
            {
                // The bottom row is used only while BottomElements is active. A null bottomT means
                // there is no bottom group and no exclusion from the main group.
                GameObject be = ReadField<GameObject>(modes, "BottomElements");
                if (be != null && be.activeInHierarchy) bottomT = be.transform;
            }

            // The main group is the Learning Lab section when it is showing in Learn mode, the
            // Blades and Bows section for that mode, and otherwise the casual grouping of loose
            // buttons.
            if (LearningLabSection.IsShowing && LearnModeSelected)
            {
                _llSection = new LearningLabSection(_router.Speech, EscapeFromLearningLabToTabs);
                _groups.Add(_llSection);
                _mainGroupIndex = _groups.Count - 1;
            }
            else if (HUBGameModeController.gameplayType == GameplayType.BladesAndBows)
            {
                // Each section gets a callback that returns focus to the selected mode tab.
                BnbPlaySection bnb = new BnbPlaySection(_router.Speech, EscapeFromBnbToTabs);
                if (bnb != null && bnb.Count > 0)
                {
                    _bnbSection = bnb;
                    _groups.Add(bnb);
                    _mainGroupIndex = _groups.Count - 1;
                }
                else
                {
                    // An empty section falls through to the ordinary grouping below.
                    RebuildCasualMainGroup(bottomT, known, modes);
                }
            }
            else
            {
                RebuildCasualMainGroup(bottomT, known, modes);
            }

            // Bottom row: whatever buttons and toggles are left under the bottom
            // elements.
            if (bottomT != null)
            {
                // Takes whatever buttons and toggles under the bottom elements were not already
                // placed in the top nav, tabs or main group.
                List<Selectable> bottomRow = bottomT.GetComponentsInChildren<Selectable>(false)
                    .Where(s => (s is Button || s is Toggle)
                                && s.isActiveAndEnabled
                                && !known.Contains(s))
                    .OrderBy(s => ReadingOrder(s.transform))
                    .ToList();
                if (bottomRow.Count > 0) AddGroup(bottomRow);
            }

            // Refreshed after building so the next Tick sees no change caused by this rebuild.
            _lastContentSig = ContentSig();
        }

        /// <summary>
        /// Main content outside the bottom row: the play screen and mode controller
        /// controls, the play button container and the ranked play button.
        /// </summary>
        private void RebuildCasualMainGroup(Transform bottomT, HashSet<Selectable> known, HUBGameModeController modes)
        {
            // Collects candidates from several roots that can overlap; Distinct below removes
            // elements found more than once.
            List<Selectable> all = new List<Selectable>();
            all.AddRange(_controller.GetComponentsInChildren<Selectable>(false));
            if (modes != null)
                all.AddRange(modes.GetComponentsInChildren<Selectable>(false));
            GameObject playContainer = modes != null ? ReadField<GameObject>(modes, "PlayButtonContainer") : null;
            if (playContainer != null && playContainer.activeInHierarchy)
                all.AddRange(playContainer.GetComponentsInChildren<Selectable>(false));
            // The ranked play button is looked up scene-wide and added even when it lies outside
            // the other roots.
            HUBRankedController ranked = UnityEngine.Object.FindAnyObjectByType<HUBRankedController>();
            if (ranked != null)
            {
                Button rankedPlay = ReadField<Button>(ranked, "playButton");
                if (rankedPlay != null) all.Add(rankedPlay);
            }
            IEnumerable<Selectable> mainMode = all
                .Where(s => s != null)
                .Distinct()
                .Where(s => !known.Contains(s)
                            && (s is Button || s is Toggle)
                            && s.isActiveAndEnabled
                            && (bottomT == null || !s.transform.IsChildOf(bottomT)))
                .OrderBy(s => ReadingOrder(s.transform));

            List<Selectable> modeMain = mainMode.ToList();
            if (modeMain.Count > 0)
            {
                // Marked as known so the bottom row doesn't repeat them.
                foreach (Selectable s in modeMain) known.Add(s);
                if (HUBGameModeController.gameplayType == GameplayType.CasualPlay)
                {
                    // Casual page: carousel arrows are left out, the info button
                    // goes last, the rest left to right.
                    List<Selectable> ordered = modeMain
                        .Where(s => !IsCarouselArrow(s))
                        .OrderBy(s => s.gameObject.name.IndexOf("Info",
                            StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                        .ThenBy(s => s.transform.position.x)
                        .ToList();
                    // Forced into one horizontal row regardless of the elements' vertical
                    // positions.
                    AddGroup(ordered, CasualLabel, flatHorizontal: true);
                }
                else
                {
                    AddGroup(modeMain);
                }
                _mainGroupIndex = _groups.Count - 1;
            }
        }

        /// <summary>
        /// Ensures the FTUE focus listener is subscribed on screen entry. Runs once,
        /// before the FTUE-vs-normal branch. Both need it.
        /// </summary>
        private void SubscribeToFtue()
        {
            // The guard keeps repeated OnEnter calls from subscribing the handler more than once.
            if (_subscribedToFtue) return;
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        /// <summary>
        /// Collapses the whole screen into a single navigable group holding just
        /// the element the FTUE has focused. No tab group, no top nav, no bottom row.
        /// </summary>
        private void RebuildForFtue()
        {
            // Cancels any pending settlement wait because this path announces the target right
            // away.
            CancelFtueSettlementWait();
            _groups.Clear();
            _activeGroup = -1;
            // No tab or main index is set, so the tab, Enter and dive logic stay inactive in this
            // layout.
            _tabGroupIndex = _mainGroupIndex = -1;
            _llSection = null;
            _bnbSection = null;
            HUBGameModeController modes = _controller != null
                ? ReadField<HUBGameModeController>(_controller, "gameModeController")
                : null;
            _modeTabs = modes != null ? modes.GetComponentsInChildren<PageDragTab>(false) : null;
            // The signature is refreshed even though Tick skips polling during an FTUE, so after
            // the FTUE the comparison starts from this point.
            _lastContentSig = ContentSig();

            Selectable target = FTUEHook.FocusedElement;
            _lastFtueTarget = target;
            // If the target is gone, the groups stay empty with _activeGroup at -1, and Tick does
            // nothing until the next rebuild.
            if (target == null || !target.isActiveAndEnabled) return;
            // A toggle target is put in radio mode so its on/off state is handled like the mode
            // tabs.
            AddGroup(new List<Selectable> { target }, radioMode: target is Toggle);
            _activeGroup = 0;
            _groups[0].FocusFirst(announce: true);
        }

        /// <summary>
        /// Prefers the tab group, then the main group, then the first group. With groups [top nav,
        /// tabs, main, bottom] this returns 1.
        /// </summary>
        private int PickDefaultGroup()
        {
            if (_tabGroupIndex >= 0 && _tabGroupIndex < _groups.Count) return _tabGroupIndex;
            if (_mainGroupIndex >= 0 && _mainGroupIndex < _groups.Count) return _mainGroupIndex;
            return 0;
        }

        // =====================================================================
        // Content signature + refresh
        // =====================================================================

        /// <summary>
        /// Tab selection + Learning Lab visibility + every enabled button/toggle in the
        /// content area.
        /// </summary>
        private string ContentSig()
        {
            // "none" stays when no tab toggle is on or no tabs were found.
            string tab = "none";
            if (_modeTabs != null)
            {
                foreach (PageDragTab t in _modeTabs)
                {
                    if (t == null || t.toggle == null || !t.toggle.isOn) continue;
                    tab = t.gameObject.name;
                    break;
                }
            }
            // Produces a value such as "TabName|LL|12:-4711". A change in the selected tab, the
            // Learning Lab visibility or the enabled buttons changes the string.
            return $"{tab}|{(LearningLabSection.IsShowing ? "LL" : "-")}|{MainContentFingerprint()}";
        }

        /// <summary>
        /// Count + hash of every enabled Button/Toggle under the play screen
        /// controller and the game mode controller.
        /// </summary>
        private string MainContentFingerprint()
        {
            // An empty string with no controller keeps the signature stable until one is present.
            if (_controller == null) return "";
            int count = 0, hash = 0;
            void acc(Component root)
            {
                if (root == null) return;
                foreach (Selectable s in root.GetComponentsInChildren<Selectable>(false))
                {
                    if (s is not (Button or Toggle)) continue;
                    if (!s.isActiveAndEnabled) continue;
                    count++;
                    // XOR makes the hash independent of order. Equal names cancel each other out,
                    // which is why the count is kept alongside.
                    hash ^= s.gameObject.name.GetHashCode();
                }
            }
            acc(_controller);
            acc(ReadField<HUBGameModeController>(_controller, "gameModeController"));
            return count + ":" + hash;
        }

        /// <summary>
        /// Whether the main group built matches the selected mode.
        /// </summary>
        private bool ContentSectionReady()
        {
            // Ready means a main group exists and Learning Lab visibility agrees with the mode:
            // Learn mode needs it showing, and every other mode needs it hidden.
            if (_mainGroupIndex < 0 || _mainGroupIndex >= _groups.Count) return false;
            return LearnModeSelected ? LearningLabSection.IsShowing : !LearningLabSection.IsShowing;
        }

        private void OnContentChanged()
        {
            // Keeps the previous group index across the rebuild, clamped to the new size. For
            // example, prev 3 with 3 new groups becomes 2.
            int prev = _activeGroup;
            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            _activeGroup = Mathf.Clamp(prev < 0 ? PickDefaultGroup() : prev, 0, _groups.Count - 1);
            // Refocuses silently, so background UI changes don't interrupt speech.
            if (_activeGroup == _tabGroupIndex) FocusActiveTab(false);
            else _groups[_activeGroup].RefocusCurrent(false);
        }

        /// <summary>
        /// If the user armed a dive-in (Down or Enter on a tab) while the main
        /// section wasn't ready yet, enters it once it is and the transition has
        /// settled.
        /// </summary>
        private bool TryCompleteDive()
        {
            // All three must hold: a dive is armed, the content matches the mode, and the
            // animation is done. Otherwise Tick tries again next frame.
            if (!_pendingEnterContent || !ContentSectionReady() || !TransitionSettled()) return false;
            if (_mainGroupIndex < 0 || _mainGroupIndex >= _groups.Count) return false;
            // Clear the arm before entering so it can't fire a second time.
            _pendingEnterContent = false;
            _activeGroup = _mainGroupIndex;
            _groups[_activeGroup].FocusFirstRow(preferredColumn: -1, announce: true);
            return true;
        }

        /// <summary>
        /// True once the game mode's "in" animation is no longer playing.
        /// </summary>
        private bool TransitionSettled()
        {
            // A missing controller, mode controller or animator counts as settled, so a dive is
            // never blocked waiting on an animation that can't be observed.
            HUBGameModeController modes = _controller != null
                ? ReadField<HUBGameModeController>(_controller, "gameModeController") : null;
            if (modes == null) return true;
            Animator anim = ReadField<Animator>(modes, "currentGameplayTypeAnimator");
            if (anim == null || !anim.isActiveAndEnabled) return true;
            // Checks only layer 0: settled once the current state is not "PlayMode_In" and no
            // transition is in progress.
            return !anim.GetCurrentAnimatorStateInfo(0).IsName("PlayMode_In") && !anim.IsInTransition(0);
        }

        private void FocusActiveTab(bool announce, bool interruptPrior = true)
        {
            if (_tabGroupIndex < 0 || _tabGroupIndex >= _groups.Count) return;
            if (_groups[_tabGroupIndex] is not KeyboardNavigator nav)
            {
                _groups[_tabGroupIndex].FocusFirst(announce, interruptPrior);
                return;
            }
            // Focuses the first tab whose toggle is on, and falls back to the first item when none
            // is selected.
            for (int i = 0; i < nav.Items.Count; i++)
            {
                if (nav.Items[i] is Toggle t && t.isOn) { nav.FocusIndex(i, announce, interruptPrior); return; }
            }
            nav.FocusFirst(announce, interruptPrior);
        }
        /// <summary>
        /// Moves focus from the Learning Lab group back to the selected mode tab.
        /// </summary>
        private void EscapeFromLearningLabToTabs()
        {
            // Does nothing when there is no tab group, leaving focus in the section.
            if (_tabGroupIndex < 0 || _tabGroupIndex >= _groups.Count) return;
            _activeGroup = _tabGroupIndex;
            FocusActiveTab(announce: true);
        }

        private void EscapeFromBnbToTabs()
        {
            if (_tabGroupIndex < 0 || _tabGroupIndex >= _groups.Count) return;
            _activeGroup = _tabGroupIndex;
            FocusActiveTab(announce: true);
        }

        /// <summary>
        /// Forwards the change only while the screen is active and the Learning Lab group is the
        /// one focused.
        /// </summary>
        private void OnLearningLabLevelChanged()
        {
            if (!_active || _llSection == null) return;
            if (_activeGroup >= 0 && _activeGroup < _groups.Count &&
                ReferenceEquals(_groups[_activeGroup], _llSection))
                _llSection.OnLevelChanged();
        }

        // =====================================================================
        // Group builder
        // =====================================================================

        private void AddGroup(List<Selectable> items,
                              KeyboardNavigator.LabelResolver resolver = null,
                              bool radioMode = false, string groupName = null, bool flatHorizontal = false)
        {
            // AllowTab is off in every built group; Tab is consumed in Tick before the group's own
            // Tick runs.
            KeyboardNavigator nav = new KeyboardNavigator(_router.Speech)
            {
                AllowTab = false,
                RadioToggleMode = radioMode,
                GroupName = groupName
            };
            nav.SetItems(items, resolver);
            if (flatHorizontal) nav.ForceFlatHorizontal();
            // Back in any group built here opens the overflow menu.
            nav.OnBack = OpenOverflowMenu;
            _groups.Add(nav);
            // Logs at most 20 names; for example, 25 items add " (+5 more)".
            string dbg = string.Join(", ", items.Take(20).Select(s => s != null ? s.gameObject.name : "<null>"));
            string extra = items.Count > 20 ? $" (+{items.Count - 20} more)" : string.Empty;
            Log.Info($"Home group {_groups.Count}: {items.Count} items — {dbg}{extra}");
        }

        // =====================================================================
        // Label resolvers
        // =====================================================================

        private static bool IsCarouselArrow(Selectable s)
            => s.gameObject.name.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Elements whose name contains "Info" get a fixed label. Any other element inside a
        /// carousel card whose mode equals the current game mode gets ", selected" appended.
        /// </summary>
        private static string CasualLabel(Selectable s)
        {
            if (s.gameObject.name.IndexOf("Info", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Casual mode information";
            string label = KeyboardNavigator.ResolveBaseLabel(s);
            MenuCarouselElementUi card = s.GetComponentInParent<MenuCarouselElementUi>();
            if (card != null && card.GameMode == HUBGameModeController.gameMode)
                label += ", selected";
            return label;
        }

        /// <summary>
        /// Mode tabs read as their localized name (falling back to their text or
        /// object name), then selected state, then availability.
        /// </summary>
        private static string TabLabel(Selectable s)
        {
            // The localized name is used unless it is blank or contains "(Missing)"; otherwise the
            // visible text is used, then the object name.
            string name = null;
            PageDragTab tab = s.GetComponent<PageDragTab>();
            if (tab != null)
            {
                string locId = tab.GetLocTextID();
                if (!string.IsNullOrEmpty(locId))
                {
                    string loc = TPCI.Localization.LocalizationManager.Instance?.GetString(locId);
                    if (!string.IsNullOrWhiteSpace(loc) && !loc.Contains("(Missing)"))
                        name = loc;
                }
            }
            if (string.IsNullOrEmpty(name))
            {
                TMPro.TMP_Text tmp = s.GetComponentInChildren<TMPro.TMP_Text>(false);
                name = tmp != null && !string.IsNullOrEmpty(tmp.text)
                    ? tmp.text : s.gameObject.name;
            }
            bool selected = s is Toggle t && t.isOn;
            string state = selected ? "selected" : "not selected";
            // "unavailable" is added only when the tab is both non-interactable and not selected,
            // such as "Ranked, not selected, unavailable".
            return s.interactable || selected ? $"{name}, {state}" : $"{name}, {state}, unavailable";
        }

        // =====================================================================
        // FTUE register + settlement wait
        // =====================================================================

        /// <summary>
        /// FocusedElementChanged during FTUE triggers a forced rebuild.
        /// </summary>
        private void OnFtueFocusChanged()
        {
            // Only reacts while the screen is active with a live controller; events for other
            // screens are ignored.
            if (!_active) return;
            if (_controller == null) return;
            if (FTUEHook.FtueIsRunning)
            {
                // Skips the rebuild when focus moved back to the element the layout already holds.
                if (FTUEHook.FocusedElement == _lastFtueTarget) return;
                RebuildForFtue();
                return;
            }
            // The FTUE has ended: leave the single-element layout and restore the normal groups.
            if (_lastFtueTarget == null) return;
            _lastFtueTarget = null;
            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            _activeGroup = PickDefaultGroup();
            FocusDefaultGroup(announce: true, interruptPrior: true);
        }

        private void StartFtueSettlementWait()
        {
            CancelFtueSettlementWait();
            // Any earlier wait is stopped first, so at most one settlement coroutine runs at a
            // time.
            _ftueWaitCoroutine = AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(
                WaitForFtueToSettle());
        }
        /// <summary>
        /// Stops a pending FTUE settlement wait, if any.
        /// </summary>
        private void CancelFtueSettlementWait()
        {
            if (_ftueWaitCoroutine != null)
            {
                AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(_ftueWaitCoroutine);
                _ftueWaitCoroutine = null;
            }
        }
        /// <summary>
        /// Waits for the FTUE to get going, then announces the screen unless the
        /// FTUE has claimed speech for itself.
        /// </summary>
        private IEnumerator WaitForFtueToSettle()
        {
            // Wait until the FTUE manager's animator is enabled, then one more frame.
            FTUEManager mgr = ManagerSingleton<FTUEManager>.instance;
            // With no manager or animator the loop is skipped and only the single frame below is
            // waited.
            Animator animator = mgr != null ? mgr.GetComponent<Animator>() : null;
            while (FTUEHook.FtueIsRunning && animator != null && !animator.enabled)
                yield return null;
            yield return null;

            // When the FTUE claims speech, focus is already placed and nothing is spoken.
            if (FTUEHook.FtueSpeechClaimingStateActive)
            {
                Log.Info("Home: FTUE speech-claim active, staying silent");
                _ftueWaitCoroutine = null;
                yield break;
            }

            Log.Info("Home: FTUE settled with no speech-claim, announcing");
            // The handle is cleared before announcing so a later cancel doesn't stop a finished
            // coroutine.
            _ftueWaitCoroutine = null;
            // Re-checked because frames have passed and the screen may have been deactivated
            // meanwhile.
            if (_active && _groups.Count > 0)
                Announce();
        }

        // =====================================================================
        // Helpers
        // =====================================================================

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks up the type hierarchy so private fields declared on base classes are found.
            // The first field with the name wins; a type mismatch or a missing field yields null.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return default;
        }

        /// <summary>
        /// Shared Back handler for every KeyboardNavigator group built by AddGroup.
        /// </summary>
        private static void OpenOverflowMenu() => HUBOverflowMenuScreen.TryOpen();

        // Reading order from world position: top to bottom, then left to right.
        private static float ReadingOrder(Transform t)
        {
            // The y term dominates the sort. An element at y=100, x=50 scores -999950 and sorts
            // before one at y=50, x=0, which scores -500000.
            Vector3 p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}
