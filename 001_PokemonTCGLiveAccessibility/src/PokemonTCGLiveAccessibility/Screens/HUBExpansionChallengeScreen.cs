/*
 * Makes the Battle Pass screen usable from the keyboard with speech. Harmony postfixes on the
 * screen controller's OnActivate and OnDeactivate pass one shared handler instance to the
 * ScreenRouter, which then drives OnEnter, Tick, OnExit and OnResume. The handler reads the live
 * controller, mostly through reflection, and builds ordered KeyboardNavigator groups: top
 * navigation, header controls, quests and rewards. Tab and Shift+Tab move between the groups, and
 * the arrow keys cross a group's top or bottom edge. Each tick compares a content signature built
 * from rank data, quest holder flags and visible tier cells, and rebuilds the groups when it
 * changes. While the tutorial runs, the groups shrink to the one spotlighted element, and speech
 * may wait on a coroutine until the tutorial settles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TPCI.Localization;
using TPCI.Coroutines;
using SharedLogicUtils.source.DataTypes;
using CardDatabase.DataAccess;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Accessible handler for the Battle Pass (expansion challenge) screen.
    /// It gathers the screen's own buttons in visual order: navigation, header
    /// controls, quests, and tier buttons. Tab and Shift+Tab move between those
    /// major screen sections.
    /// Hooks ExpansionChallengeScreenController.OnActivate/OnDeactivate.
    /// </summary>
    internal sealed class HUBExpansionChallengeScreen : IScreenHandler
    {
        /// <summary>
        /// Static because the Harmony postfixes are static and need a way to reach the handler; the
        /// constructor sets it, so the most recently constructed instance is the one patched calls
        /// reach.
        /// </summary>
        private static HUBExpansionChallengeScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// Set by Activate_Postfix and cleared by Deactivate_Postfix. Because the controller is a
        /// Unity component, a destroyed one also compares equal to null, which Tick treats as a
        /// signal to retire.
        /// </summary>
        private HUBExpansionChallengeScreenController _controller;
        /// <summary>
        /// Guards the router against a second Activate or Deactivate for the same screen session.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Never reset here, so the pass status headline opens only the first Announce of this
        /// handler's lifetime; later announcements just refocus the current item.
        /// </summary>
        private bool _hasAnnouncedAtAll;
        // FTUE tutorial re-scope: while the tutorial runs, only its spotlighted
        // element is listed. _lastFtueTarget is the focused element the current
        // list was built around.
        private Selectable _lastFtueTarget;
        /// <summary>
        /// OnEnter runs on every entry, so this flag keeps the FocusedElementChanged handler from
        /// being added more than once.
        /// </summary>
        private bool _subscribedToFtue;
        // Coroutine that waits for the FTUE to settle and then announces.
        private Coroutine _ftueWaitCoroutine;

        /// <summary>
        /// Screen name this handler reports to the router.
        /// </summary>
        public string Name => "Battle Pass";

        /// <summary>
        /// List order is navigation order. The indices held in _activeGroup, _questsGroupIndex and
        /// _firstContentGroupIndex point into this list and go stale on every rebuild.
        /// </summary>
        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// -1 means no group is selected, for example after a rebuild that found nothing.
        /// </summary>
        private int _activeGroup = -1;
        /// <summary>
        /// Snapshot taken in OnExit and compared in OnResume to decide between re-announcing the
        /// screen and quietly restoring focus.
        /// </summary>
        private string _structureAtPause = string.Empty;
        /// <summary>
        /// Item index of the active group at exit, or -1 when there was no valid group.
        /// </summary>
        private int _indexAtPause = -1;
        /// <summary>
        /// Last ContentSig seen. Tick rebuilds when the live value differs, and RebuildForFtue
        /// empties it to force a rebuild once the tutorial ends.
        /// </summary>
        private string _lastContentSig = string.Empty;
        /// <summary>
        /// Index of the quests group within _groups, or -1 when there are no quest buttons;
        /// PickDefaultGroup prefers it.
        /// </summary>
        private int _questsGroupIndex = -1;
        /// <summary>
        /// Index of the first group after navigation (header, quests or rewards, whichever exists
        /// first), used as the fallback landing.
        /// </summary>
        private int _firstContentGroupIndex = -1;

        /// <summary>
        /// Registers the new handler as the static instance that the postfixes use.
        /// </summary>
        public HUBExpansionChallengeScreen(ScreenRouter router) { _router = router; _instance = this; }

        /// <summary>
        /// The instance is created before patching so the postfixes always have a target. If
        /// OnActivate can't be resolved, nothing is patched and the handler never activates.
        /// OnDeactivate is optional, because Tick also retires the handler when the controller is
        /// gone.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            _ = new HUBExpansionChallengeScreen(router);

            var onActivate = AccessTools.Method(typeof(HUBExpansionChallengeScreenController), "OnActivate");
            if (onActivate == null)
            {
                Log.Error("HUBExpansionChallengeScreen: could not resolve HUBExpansionChallengeScreenController.OnActivate");
                return;
            }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(typeof(HUBExpansionChallengeScreen), nameof(Activate_Postfix)));

            var onDeactivate = AccessTools.Method(typeof(HUBExpansionChallengeScreenController), "OnDeactivate");
            if (onDeactivate != null)
                harmony.Patch(onDeactivate, postfix: new HarmonyMethod(typeof(HUBExpansionChallengeScreen), nameof(Deactivate_Postfix)));

            Log.Info("HUBExpansionChallengeScreen installed");
        }

        /// <summary>
        /// Always records the controller that fired, even when already active, so a new controller
        /// replaces the old reference without a second router activation.
        /// </summary>
        private static void Activate_Postfix(HUBExpansionChallengeScreenController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        /// <summary>
        /// Ignores deactivation from a controller other than the one being tracked, so a stale
        /// controller can't retire the live screen.
        /// </summary>
        private static void Deactivate_Postfix(HUBExpansionChallengeScreenController __instance)
        {
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        /// <summary>
        /// The tutorial path wins whenever it has a usable spotlighted element. Otherwise the
        /// normal groups are built and focus lands on the default group.
        /// </summary>
        public void OnEnter()
        {
            SubscribeToFtue();

            if (FTUEHook.FtueIsRunning)
            {
                var focused = FTUEHook.FocusedElement;
                if (focused != null && focused.isActiveAndEnabled)
                {
                    RebuildForFtue();
                    return;
                }
            }

            RebuildGroups();
            // With no groups, nothing is focused or spoken. Tick keeps polling the content
            // signature and rebuilds once the screen fills in.
            if (_groups.Count == 0) return;

            _activeGroup = PickDefaultGroup();
            _groups[_activeGroup].FocusFirst(false, true);
            // During the tutorial, speech is deferred to the settlement coroutine instead of being
            // spoken straight away.
            if (FTUEHook.FtueIsRunning) StartFtueSettlementWait(); else Announce();
        }

        /// <summary>
        /// Unlike OnEnter, this keeps the group selected before the pause as long as its index
        /// still fits the rebuilt list.
        /// </summary>
        public void OnResume()
        {
            if (FTUEHook.FtueIsRunning)
            {
                var focused = FTUEHook.FocusedElement;
                if (focused != null && focused.isActiveAndEnabled)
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
            // Three outcomes: defer to the tutorial wait; announce again if any group's item count
            // changed; or put focus back on the paused item.
            if (FTUEHook.FtueIsRunning) StartFtueSettlementWait();
            else if (StructureSignature() != _structureAtPause) Announce();
            else RestoreGroupFocus();
        }

        /// <summary>
        /// Stops any pending announcement so it can't speak while another screen is in front, then
        /// snapshots the layout and position that OnResume compares against.
        /// </summary>
        public void OnExit()
        {
            CancelFtueSettlementWait();
            _structureAtPause = StructureSignature();
            _indexAtPause = _groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count
                ? _groups[_activeGroup].Index : -1;
        }

        /// <summary>Put the pausing group's own focus back at the index it had on
        /// exit; when that index no longer fits, refocus the group's current item.</summary>
        private void RestoreGroupFocus()
        {
            // Relies on _activeGroup being valid, which OnResume ensures before calling this.
            var group = _groups[_activeGroup];
            if (_indexAtPause >= 0 && _indexAtPause < group.Count)
                group.FocusIndex(_indexAtPause, false, true);
            else
                group.RefocusCurrent(false, true);
        }

        /// <summary>
        /// Speaks the pass headline, then the current item of the active group.
        /// </summary>
        public void RespeakAll()
        {
            if (_groups.Count == 0) return;
            _router.Speech.Say(PassStatus(), true);
            _groups[_activeGroup].RefocusCurrent(true, false);
        }

        /// <summary>Cheap per-tick state check. It does not compute PassStatus.</summary>
        public string StateSignature()
        {
            // Once the controller is gone, a fixed value is returned so the router sees one stable
            // state.
            if (_controller == null) return "BattlePass|dead";
            int idx = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            // Example: active group 2, item 0, content "RC-|5|3|12|True" gives
            // "BattlePass|2|0|RC-|5|3|12|True".
            return $"BattlePass|{_activeGroup}|{idx}|{ContentSig()}";
        }

        // ------------------------------------------------------------------
        // Tick: between-group Tab/Shift+Tab plus per-group arrow nav and Enter.
        // ------------------------------------------------------------------
        public void Tick()
        {
            // Controller destroyed with no hook event -> retire.
            if (_controller == null) { _active = false; _router.Deactivate(this); return; }
            // Keys are ignored while the game window lacks focus; retirement above still happens.
            if (!Application.isFocused) return;

            // Content polling is skipped during the tutorial. RebuildForFtue empties
            // _lastContentSig, so the first tick after the tutorial ends sees a change and
            // rebuilds the normal groups.
            if (!FTUEHook.FtueIsRunning)
            {
                string cs = ContentSig();
                // Returns after a rebuild so that no keys are handled against the groups that were
                // just replaced.
                if (cs != _lastContentSig) { _lastContentSig = cs; OnContentChanged(); return; }
            }

            if (_groups.Count == 0) return;
            var group = _groups[_activeGroup];

            // Tab is handled here rather than by the group, because each group is created with
            // AllowTab off.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (_groups.Count > 1)
                {
                    // Adding Count - 1 instead of subtracting 1 keeps the remainder non-negative.
                    // With 4 groups, Tab from 3 gives (3+1)%4 = 0, and Shift+Tab from 0 gives
                    // (0+3)%4 = 3.
                    _activeGroup = (_activeGroup + (shift ? _groups.Count - 1 : 1)) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(true, true);
                }
                // With a single group, Tab is still consumed and does nothing.
                return;
            }

            // Arrows step across the group boundary at the row the user pressed
            // from: at the top row of a group, UpArrow lands in the previous group
            // on its bottom row; at the bottom row, DownArrow lands in the next
            // group on its top row.
            if (Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && group.IsAtTopRow)
            {
                // The column is carried into the neighbouring group so vertical movement keeps its
                // horizontal place.
                int col = group.CurrentColumn;
                _activeGroup--;
                _groups[_activeGroup].FocusLastRow(col, true, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow) && _activeGroup < _groups.Count - 1
                && group.IsAtBottomRow)
            {
                int col = group.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(col, true, true);
                return;
            }

            // Every other key, including arrows inside the group, Enter and Back, goes to the
            // active group.
            group.Tick();
        }

        // ------------------------------------------------------------------
        // Speech
        // ------------------------------------------------------------------
        private void Announce()
        {
            // Nothing is spoken when there are no groups.
            if (_groups.Count == 0) return;
            if (!_hasAnnouncedAtAll)
            {
                // First entry of a session: the screen's own headline, then the
                // default group's first item.
                _router.Speech.Say(PassStatus(), true);
                // The first item is focused after the headline so the item's speech follows the
                // headline instead of replacing it.
                _groups[_activeGroup].FocusFirst(true, false);
                _hasAnnouncedAtAll = true;
            }
            else
            {
                // Later announcements skip the headline and only repeat the current item.
                _groups[_activeGroup].RefocusCurrent(true, true);
            }
        }

        // ------------------------------------------------------------------
        // Re-open recovery: on resume the groups are rebuilt. If every group
        // kept its item count, the paused group's own item is focused without
        // a speech preamble; otherwise the screen is announced again.
        // ------------------------------------------------------------------
        private string StructureSignature()
        {
            // Example: groups of 5, 2, 3 and 12 items give "5,2,3,12". Only counts are compared,
            // so different buttons with the same counts still count as unchanged.
            return string.Join(",", _groups.Select(g => g.Count));
        }

        // ------------------------------------------------------------------
        // Build the focus groups: top navigation, header controls, quests, and
        // rewards (collect-all plus tier buttons). Unrecognized interactable
        // children land in the header controls so nothing is stranded.
        // ------------------------------------------------------------------
        private void RebuildGroups()
        {
            // Every index into _groups is reset first, because a rebuild can drop or reorder any
            // group.
            _groups.Clear();
            _questsGroupIndex = -1;
            _firstContentGroupIndex = -1;
            // With no controller, the signature is still recorded ("none") so Tick doesn't rebuild
            // again on every frame.
            if (_controller == null) { _lastContentSig = ContentSig(); return; }

            // Buttons already owned by a group; HeaderControls skips them so none appears in two
            // groups.
            var known = new HashSet<Selectable>();

            // Navigation: the HUB top bar buttons and the settings button,
            // ordered by each element's visual position in the bar.
            var nav = new List<Selectable>();
            // The top bar is found by a scene-wide search rather than from the controller.
            var topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                // Fields are read by name through reflection; a missing field yields null and the
                // navigation group is simply left out.
                var groups = ReadField<List<PersistentNavButtonGroup>>(topController, "persistentNavButtons");
                if (groups != null)
                    foreach (var group in groups)
                    {
                        var navButton = group != null
                            ? ReadField<Button>(group, "navButton") : null;
                        if (navButton != null && navButton.isActiveAndEnabled && navButton.IsInteractable())
                            nav.Add(navButton);
                    }
                var settings = ReadField<Transform>(topController, "settingsButton");
                var settingsButton = settings != null ? settings.GetComponent<Button>() : null;
                if (settingsButton != null && settingsButton.isActiveAndEnabled && settingsButton.IsInteractable())
                    nav.Add(settingsButton);
            }
            if (nav.Count > 0)
            {
                // Sorted into reading order, so the spoken order follows the bar's layout and not
                // the list order in the field.
                var ordered = nav.OrderBy(s => ReadingOrder(s.transform)).ToList();
                foreach (var s in ordered) known.Add(s);
                AddGroup(ordered, UiLabels.TopNavLabel, null);
            }

            // Quest buttons (the full-panel button of each quest panel).
            var questButtons = QuestButtons();
            // Quest and tier buttons are marked as known before HeaderControls runs. Collect-all
            // is passed in separately because it is only added to a group later.
            foreach (var b in questButtons) known.Add(b);

            var collectAll = CollectAllButton();
            var tierButtons = TierButtons();
            foreach (var b in tierButtons) known.Add(b);

            // Although built after quests and tiers, the header controls group is added first, so
            // the list order is navigation, header, quests, rewards.
            var controls = HeaderControls(known, collectAll);
            if (controls.Count > 0)
            {
                foreach (var b in controls) known.Add(b);
                // Header controls are screen controls, not page navigation.
                AddGroup(controls, PassLabel, "Battle Pass");
                // Whichever of header, quests or rewards is added first becomes the first content
                // group.
                if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
            }
            if (questButtons.Count > 0)
            {
                AddGroup(questButtons, QuestLabel, "Daily quests");
                // Recorded so PickDefaultGroup can land on the quests.
                _questsGroupIndex = _groups.Count - 1;
                if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
            }

            // Collect-all plus tier rewards: reward availability on this screen
            // (the quests group is already the default landing, so this only moves
            // Tab/Shift+Tab between page sections).
            var rewardControls = new List<Selectable>();
            // Collect-all comes first in the rewards group, ahead of the sorted tier buttons.
            if (collectAll != null && collectAll.isActiveAndEnabled) rewardControls.Add((Selectable)collectAll);
            rewardControls.AddRange(tierButtons);
            if (rewardControls.Count > 0)
            {
                AddGroup(rewardControls, TierLabel, "Rewards");
                if (_firstContentGroupIndex < 0) _firstContentGroupIndex = _groups.Count - 1;
            }

            // Recording the signature here stops the next Tick from treating this rebuild's own
            // result as a content change.
            _lastContentSig = ContentSig();
        }

        // ------------------------------------------------------------------
        // FTUE tutorial re-scope. While the FTUE runs, the whole handler
        // collapses to one single-item group holding the spotlighted element,
        // and never moves on its own; it re-points only on FtueFocusChanged.
        // ------------------------------------------------------------------
        private void RebuildForFtue()
        {
            // Any pending settlement announcement is cancelled, since this rebuild focuses the
            // target itself.
            CancelFtueSettlementWait();
            _groups.Clear();
            // All group indices are cleared because the list is about to hold at most one group.
            _activeGroup = -1;
            _questsGroupIndex = -1;
            _firstContentGroupIndex = -1;
            // The signature is cleared so that, once the FTUE ends, Tick rebuilds the normal
            // groups.
            _lastContentSig = string.Empty;

            var target = FTUEHook.FocusedElement;
            _lastFtueTarget = target;
            // A missing or inactive target leaves zero groups, so Tick returns early until the
            // tutorial focus moves or the tutorial ends.
            if (target == null || !target.isActiveAndEnabled) return;

            AddGroup(new List<Selectable> { target });
            _activeGroup = 0;
            // Radio toggle mode is turned on only when the spotlighted element is a Toggle.
            _groups[0].RadioToggleMode = target is Toggle;
            _groups[0].FocusFirst(true, true);
        }

        /// <summary>
        /// Preference is quests, then the first content group, then index 0. For nav, header,
        /// quests, rewards this returns 2; without quests it returns 1; with navigation only it
        /// returns 0.
        /// </summary>
        private int PickDefaultGroup()
        {
            if (_questsGroupIndex >= 0 && _questsGroupIndex < _groups.Count) return _questsGroupIndex;
            if (_firstContentGroupIndex >= 0 && _firstContentGroupIndex < _groups.Count) return _firstContentGroupIndex;
            return 0;
        }

        private string ContentSig()
        {
            // With no controller, a fixed "none" is returned.
            if (_controller == null) return "none";
            // Each read below sits in its own try, so one failing read leaves its default (-1, 0
            // or false) and the others still count.
            int rank = -1, claimed = -1, tierItems = 0;
            bool collectAllActive = false;
            try { rank = _controller.serverData != null ? _controller.serverData.highestUnlockedRank : -1; } catch { }
            try { claimed = _controller.serverData?.highestRedeemedRank != null ? _controller.serverData.highestRedeemedRank.GetHighestClaimedRewardsTier() : -1; } catch { }
            try { var es = _controller.tiers?.Scroller; if (es != null) tierItems = es.ActiveCellViews.Count; } catch { }
            try { var ca = CollectAllButton(); collectAllActive = ca != null && ca.isActiveAndEnabled; } catch { }
            // Daily quest states read off the live panel flags.
            string qs = string.Empty;
            try
            {
                // One character per quest panel: R if ready to collect, otherwise C if the
                // come-back-later holder is showing, otherwise P, and - when the panel is
                // inactive. Ready is checked first.
                foreach (var p in QuestPanels())
                    qs += p != null && p.gameObject.activeInHierarchy
                        ? (HolderActive(p, "readyToCollectHolder") ? "R"
                           : HolderActive(p, "comeBackLaterHolder") ? "C" : "P")
                        : "-";
            }
            catch { }
            // Example: panels ready, claimed and hidden, rank 5, claimed tier 3, 12 tier cells and
            // collect-all showing give "RC-|5|3|12|True".
            return $"{qs}|{rank}|{claimed}|{tierItems}|{collectAllActive}";
        }

        /// <summary>
        /// Keeps the previously active group index and clamps it to the new list. A previous index
        /// of 3 with only 3 groups now becomes 2; a previous -1 falls back to PickDefaultGroup.
        /// </summary>
        private void OnContentChanged()
        {
            int prev = _activeGroup;
            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            _activeGroup = Mathf.Clamp(prev < 0 ? PickDefaultGroup() : prev, 0, _groups.Count - 1);
            _groups[_activeGroup].RefocusCurrent(false, true);
        }

        /// <summary>
        /// Reads the three fixed panel fields; missing ones are skipped, so the list holds between
        /// 0 and 3 panels in field order.
        /// </summary>
        private List<DailyQuestPanelParts> QuestPanels()
        {
            var panels = new List<DailyQuestPanelParts>();
            var quests = _controller != null ? _controller.quests : null;
            if (quests == null) return panels;
            foreach (var f in new[] { "questPanelA", "questPanelB", "questPanelC" })
            {
                var p = ReadField<DailyQuestPanelParts>(quests, f);
                if (p != null) panels.Add(p);
            }
            return panels;
        }

        /// <summary>
        /// Inactive panels and disabled full-panel buttons are skipped, so the quests group only
        /// lists quests on view.
        /// </summary>
        private List<Selectable> QuestButtons()
        {
            var list = new List<Selectable>();
            foreach (var p in QuestPanels())
            {
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                var full = ReadField<Button>(p, "_fullPanelButton");
                if (full != null && full.isActiveAndEnabled) list.Add(full);
            }
            return list;
        }

        /// <summary>
        /// Returns the first active Button under the holder, or null. Callers check
        /// isActiveAndEnabled themselves before using it.
        /// </summary>
        private Button CollectAllButton()
        {
            var tiers = _controller != null ? _controller.tiers : null;
            if (tiers == null) return null;
            var holder = ReadField<GameObject>(tiers, "collectAllHolder");
            return holder != null ? holder.GetComponentInChildren<Button>(false) : null;
        }

        /// <summary>
        /// Only the cell views the scroller currently holds active are listed, so the rewards group
        /// covers the tiers on hand and not every tier of the pass.
        /// </summary>
        private List<Selectable> TierButtons()
        {
            var list = new List<Selectable>();
            var scroller = _controller != null && _controller.tiers != null ? _controller.tiers.Scroller : null;
            if (scroller == null) return list;
            var cells = scroller.ActiveCellViews;
            for (int i = 0; i < cells.Count; i++)
            {
                // Cells that aren't tier views, or that have no reward controller, are skipped.
                var tier = cells.data[i] as ExpansionChallengeTierView;
                if (tier == null || tier.tierRewardController == null) continue;
                var btn = tier.tierRewardController.RewardButton;
                if (btn != null && btn.isActiveAndEnabled) list.Add(btn);
            }
            // Reading order, so the rewards are spoken top to bottom and left to right.
            return list.OrderBy(s => ReadingOrder(s.transform)).ToList();
        }

        /// <summary>Challenge-screen buttons not already in a group. Anything inside
        /// the scroller, quests, or nav is excluded, as is collect-all and the button
        /// holding the experience bar.</summary>
        private List<Selectable> HeaderControls(HashSet<Selectable> known, Button collectAll)
        {
            // Collects every remaining active, interactable button under the controller that no
            // other group owns.
            var list = new List<Selectable>();
            if (_controller == null) return list;

            var scrollerRoot = _controller.tiers != null && _controller.tiers.Scroller != null
                ? _controller.tiers.Scroller.transform : null;
            var questRoots = QuestPanels().Where(p => p != null).Select(p => p.transform).ToList();
            var expProgress = _controller.exp != null ? _controller.exp.progressBar : null;

            // Only active children are searched.
            var btns = _controller.GetComponentsInChildren<Button>(false);
            for (int i = 0; i < btns.Length; i++)
            {
                var b = btns[i];
                if (b == null || !b.isActiveAndEnabled || !b.IsInteractable()) continue;
                if (known.Contains(b)) continue;
                if (b == collectAll) continue;
                // Anything inside the tier scroller or a quest panel belongs to the rewards or
                // quests groups.
                if (scrollerRoot != null && b.transform.IsChildOf(scrollerRoot)) continue;
                if (questRoots.Any(r => b.transform.IsChildOf(r))) continue;
                // The test is reversed here: a button is dropped when the experience bar sits
                // inside it, that is, when the button wraps the bar.
                if (expProgress != null && expProgress.IsChildOf(b.transform)) continue;
                list.Add(b);
            }
            return list.OrderBy(s => ReadingOrder(s.transform)).ToList();
        }

        /// <summary>The screen's headline: screen, expansion, time left, level,
        /// experience.</summary>
        private string PassStatus()
        {
            // Each part has its own try, so a failing read drops only that part. Example: "Battle
            // Pass, <expansion>, ends in 3d 4h, level 12, 450 of 1000 experience".
            var parts = new List<string> { "Battle Pass" };
            if (_controller != null)
            {
                try
                {
                    var pass = _controller.builder != null ? _controller.builder.LoadedBattlePassData : null;
                    // The localization key is "tcg_" plus the lowercased expansion id. Loc returns
                    // null for a missing entry, which leaves the expansion out.
                    string expansion = pass != null ? Loc("tcg_" + (pass.ExpansionId ?? string.Empty).ToLowerInvariant()) : null;
                    if (!string.IsNullOrWhiteSpace(expansion)) parts.Add(expansion);
                }
                catch { }
                try
                {
                    string time = Clean(ReadField<LocText>(_controller.header != null ? _controller.header.timeLeft : null, "timeLeftText"));
                    if (!string.IsNullOrWhiteSpace(time)) parts.Add("ends in " + time);
                }
                catch { }
                try
                {
                    string level = _controller.exp != null ? Clean(_controller.exp.rankText) : "";
                    if (!string.IsNullOrWhiteSpace(level)) parts.Add("level " + level);
                }
                catch { }
                try
                {
                    string xp = _controller.exp != null ? Clean(_controller.exp.expText) : "";
                    if (!string.IsNullOrWhiteSpace(xp))
                        parts.Add(xp.Replace("/", " of ") + " experience");
                }
                catch { }
            }
            return string.Join(", ", parts);
        }

        /// <summary>A button with readable text keeps its default label; one without
        /// letters speaks the pass status.</summary>
        private string PassLabel(Selectable s)
        {
            // A button whose text holds no letters, such as an icon or a bare number, speaks the
            // full pass status followed by ", information".
            return HasLetterText(s)
                ? KeyboardNavigator.DefaultLabel(s)
                : PassStatus() + ", information";
        }

        private string QuestLabel(Selectable s)
        {
            // Parts are spoken in order: description, progress, reward, state. Example: "Win 3
            // battles, 1 of 3, reward 100 experience, ready to collect". With no parts, "Quest" is
            // spoken.
            var panel = s.GetComponentInParent<DailyQuestPanelParts>();
            if (panel == null) return KeyboardNavigator.DefaultLabel(s);
            var bits = new List<string>();
            string desc = Clean(ReadField<LocText>(panel, "questDescriptionText"));
            if (!string.IsNullOrWhiteSpace(desc)) bits.Add(desc);
            string prog = Clean(ReadField<LocText>(panel, "questProgressText"));
            if (!string.IsNullOrWhiteSpace(prog)) bits.Add(prog.Replace("/", " of "));
            string reward = QuestReward(panel);
            if (!string.IsNullOrWhiteSpace(reward)) bits.Add("reward " + reward);
            string state = QuestState(panel);
            if (!string.IsNullOrWhiteSpace(state)) bits.Add(state);
            return bits.Count > 0 ? string.Join(", ", bits) : "Quest";
        }

        /// <summary>What the quest pays: the experience number, and the item or currency
        /// the reward slot is showing.</summary>
        private string QuestReward(DailyQuestPanelParts panel)
        {
            var parts = new List<string>();

            string xp = Clean(ReadField<LocText>(panel, "xpRewardAmountText"));
            if (!string.IsNullOrWhiteSpace(xp)) parts.Add(xp + " experience");

            var slot = ReadField<Component>(panel, "itemSetSummarySlot");
            if (slot != null)
            {
                // When the slot's currentItem isn't an ItemData, a new ItemData is used, and the
                // Invalid check below then decides whether anything is spoken.
                var item = ReadFieldObj(slot, "currentItem") is ItemData d ? d : new ItemData();
                if (item.itemType != ItemData.ItemType.Invalid)
                {
                    // The count uses the slot's numberOfItems when positive, then the item's
                    // amount when positive, otherwise 1. Example: numberOfItems 0 and amount 3
                    // give "name times 3".
                    int count = ReadFieldObj(slot, "numberOfItems") is int n && n > 0 ? n
                        : item.amount > 0 ? item.amount : 1;
                    string name = ItemName(item);
                    if (!string.IsNullOrWhiteSpace(name))
                        parts.Add(count > 1 ? $"{name} times {count}" : name);
                }
            }
            // Example: "50 experience and booster pack times 3".
            return string.Join(" and ", parts);
        }

        /// <summary>Whether the quest is still running, ready to claim, or spent. Reads the
        /// panel's own holder flags rather than guessing from text.</summary>
        private string QuestState(DailyQuestPanelParts panel)
        {
            // Claimed takes precedence over ready, and ready over can-be-replaced. An empty result
            // adds nothing to the quest label.
            if (HolderActive(panel, "comeBackLaterHolder"))
            {
                string timer = Clean(ReadField<LocText>(panel, "comeBackLaterTimerLocText"));
                return string.IsNullOrWhiteSpace(timer) ? "claimed" : "claimed, available in " + timer;
            }
            if (HolderActive(panel, "readyToCollectHolder")) return "ready to collect";
            if (HolderActive(panel, "canRerollIndicator")) return "can be replaced";
            return "";
        }

        /// <summary>A tier button speaks the tier number, what the tier pays out,
        /// and whether it is claimed, ready, or locked.</summary>
        private string TierLabel(Selectable s)
        {
            // Compared against a fresh collect-all lookup, because the reward group mixes
            // collect-all with the tier buttons.
            if (s == (Selectable)CollectAllButton())
                return "Collect all rewards";

            var tile = s.GetComponentInParent<ExpansionChallengeTierView>();
            if (tile == null) return KeyboardNavigator.DefaultLabel(s);

            var bits = new List<string>();
            // The unlocked index text is preferred, with the locked text as a fallback; with
            // neither, plain "Tier" is spoken.
            string tierNumber = Clean(tile.indexTxt_Unlocked);
            if (string.IsNullOrWhiteSpace(tierNumber)) tierNumber = Clean(tile.indexTxt_Locked);
            bits.Add(string.IsNullOrWhiteSpace(tierNumber) ? "Tier" : "Tier " + tierNumber);

            try
            {
                // A range of rank to rank asks for the rewards of this one tier only.
                string rewards = DescribeRewards(_controller != null && _controller.tiers != null
                    ? _controller.tiers.GetRewards(tile.rank, tile.rank) : null);
                if (!string.IsNullOrWhiteSpace(rewards)) bits.Add(rewards);
            }
            catch { }

            bits.Add(TierState(tile.rank));
            return string.Join(", ", bits);
        }

        /// <summary>
        /// Example with claimed tier 4 and unlocked rank 6: rank 3 gives "claimed", rank 5 "ready
        /// to collect", rank 7 "locked". An empty string comes back when data is missing or a read
        /// throws.
        /// </summary>
        private string TierState(int rank)
        {
            try
            {
                var data = _controller != null ? _controller.serverData : null;
                if (data == null) return "";
                if (data.highestRedeemedRank != null && data.highestRedeemedRank.GetHighestClaimedRewardsTier() >= rank) return "claimed";
                if (data.highestUnlockedRank >= rank) return "ready to collect";
                return "locked";
            }
            catch { return ""; }
        }

        /// <summary>What a pack of reward items is, in human words.</summary>
        private static string DescribeRewards(ItemData[] items)
        {
            // Currency amounts are summed across all items and spoken first, followed by other
            // items in their given order.
            if (items == null || items.Length == 0) return "";

            int coins = 0, energy = 0, battlePass = 0;
            var other = new List<string>();
            foreach (var item in items)
            {
                switch (item.itemType)
                {
                    // Each continue skips to the next item, so currency items never reach the
                    // named-items list.
                    case ItemData.ItemType.Coinpurse: coins += item.amount; continue;
                    case ItemData.ItemType.StaminaCrystal: energy += item.amount; continue;
                    case ItemData.ItemType.BattlePassCrystal: battlePass += item.amount; continue;
                }
                string name = ItemName(item);
                if (!string.IsNullOrWhiteSpace(name))
                    other.Add(item.amount > 1 ? $"{name} times {item.amount}" : name);
            }

            var lead = new List<string>();
            if (coins > 0) lead.Add($"{coins} {ShopLabels.CurrencyWord(CurrencyType.Coins)}");
            if (energy > 0) lead.Add($"{energy} {ShopLabels.CurrencyWord(CurrencyType.Energy)}");
            if (battlePass > 0) lead.Add($"{battlePass} {ShopLabels.CurrencyWord(CurrencyType.BattlePassStars)}");
            // Example: coins 100, coins 50 and a pack of amount 2 give "150 <coins word>, <pack
            // name> times 2".
            lead.AddRange(other);
            return string.Join(", ", lead);
        }

        /// <summary>One reward item as words, resolving cards through the live card
        /// database because the item only carries the card's id.</summary>
        private static string ItemName(ItemData item)
        {
            // Cards are looked up by client id and use the card's name and type. If the lookup
            // fails, the card falls through to the localized name and then to "item".
            if (item.itemType == ItemData.ItemType.Card && !string.IsNullOrEmpty(item.clientId))
            {
                try
                {
                    var card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                    if (card != null) return CardText.NameWithType(card);
                }
                catch { }
            }
            switch (item.itemType)
            {
                case ItemData.ItemType.Coinpurse: return ShopLabels.CurrencyWord(CurrencyType.Coins);
                case ItemData.ItemType.StaminaCrystal: return ShopLabels.CurrencyWord(CurrencyType.Energy);
                case ItemData.ItemType.BattlePassCrystal: return ShopLabels.CurrencyWord(CurrencyType.BattlePassStars);
                case ItemData.ItemType.Gold: return ShopLabels.CurrencyWord(CurrencyType.Gold);
            }
            // Loc returns null for a missing, blank or "(Missing)" entry, which moves on to the
            // fixed type words.
            string named = Loc(item.contentLocId);
            if (named != null) return named;
            switch (item.itemType)
            {
                case ItemData.ItemType.Pack: return "booster pack";
                case ItemData.ItemType.Coin: return "coin";
                case ItemData.ItemType.Sleeve: return "card sleeve";
                case ItemData.ItemType.Deckbox: return "deck box";
                case ItemData.ItemType.Deck: return "deck";
                case ItemData.ItemType.AvatarItem: return "avatar item";
            }
            return "item";
        }

        /// <summary>Add a group and log its button identities at entry for diag support.</summary>
        private void AddGroup(List<Selectable> items, KeyboardNavigator.LabelResolver resolver = null, string groupName = null)
        {
            // AllowTab is off so Tab reaches this screen's Tick and moves between sections.
            var group = new KeyboardNavigator(_router.Speech)
            {
                // Tab is handled by this screen to step between its sections.
                AllowTab = false,
                GroupName = groupName
            };
            group.SetItems(items, resolver);
            // Back opens the overflow menu.
            group.OnBack = OpenOverflowMenu;
            _groups.Add(group);
            // At most 20 names are logged. Example: 25 items log 20 names followed by "(+5 more)";
            // the group number is the 1-based count after adding.
            var names = string.Join(", ", items.Take(20)
                .Select(s => s != null ? s.gameObject.name : "<null>"));
            var more = items.Count > 20 ? $" (+{items.Count - 20} more)" : string.Empty;
            Log.Info($"Battle Pass group {_groups.Count} [{groupName ?? "-"}]: {items.Count} items — {names}{more}");
        }

        // ------------------------------------------------------------------
        // Small utilities (duplicated locally per the per-screen convention).
        // ------------------------------------------------------------------
        private static bool HolderActive(object instance, string field)
        {
            // Uses activeInHierarchy, so a holder under an inactive parent counts as off; a
            // missing field also gives false.
            var go = ReadField<GameObject>(instance, field);
            return go != null && go.activeInHierarchy;
        }

        private static bool HasLetterText(Selectable s)
        {
            // Only active text children are checked. Text such as "12/40", with no letters,
            // returns false.
            foreach (var tmp in s.GetComponentsInChildren<TMP_Text>(false))
                if (!string.IsNullOrEmpty(tmp.text))
                    foreach (char c in tmp.text)
                        if (char.IsLetter(c)) return true;
            return false;
        }

        private static string Clean(LocText t)
        {
            // Null or whitespace-only text becomes an empty string, so callers can test with
            // IsNullOrWhiteSpace.
            if (t == null) return "";
            string txt = t.CurrentText;
            return !string.IsNullOrWhiteSpace(txt) ? StripTags(txt).Trim() : "";
        }

        private static string Loc(string id)
        {
            // Returns null, not an empty string, for an empty id or an unusable entry; callers
            // test for that.
            if (string.IsNullOrEmpty(id)) return null;
            string text = LocalizationManager.Instance?.GetString(id);
            if (string.IsNullOrWhiteSpace(text) || text.Contains("(Missing)")) return null;
            return StripTags(text).Trim();
        }

        private static string StripTags(string s)
        {
            // Reward blurbs sprite-tag their currency icons.
            s = CardText.SpeakIcons(s);
            // Icon sprite tags are turned into words before tag stripping, so reward blurbs keep
            // their currency names.
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            // Drops everything from '<' through the next '>'. Example: "<b>Win</b> 3" becomes "Win
            // 3".
            foreach (char c in s)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        private void SubscribeToFtue()
        {
            if (_subscribedToFtue) return;
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        private void OnFtueFocusChanged()
        {
            // Ignored unless this handler is active with a live controller.
            if (!_active || _controller == null) return;
            // Only re-point when this handler is the one currently speaking.
            if (_router.Active != (IScreenHandler)this) return;

            // A repeat event for the same target would only rebuild and refocus the same element,
            // so it is skipped.
            if (FTUEHook.FocusedElement == _lastFtueTarget) return;

            // Once the tutorial has ended, nothing happens here; Tick sees the emptied signature
            // and rebuilds the normal groups.
            if (FTUEHook.FtueIsRunning) RebuildForFtue();
        }

        /// <summary>
        /// Any earlier wait is cancelled first, so at most one settlement wait runs at a time.
        /// </summary>
        private void StartFtueSettlementWait()
        {
            CancelFtueSettlementWait();
            // The coroutine runs on the shared AnywhereCoroutine host because this handler is not
            // a MonoBehaviour.
            _ftueWaitCoroutine = AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(WaitForFtueToSettle());
        }

        private void CancelFtueSettlementWait()
        {
            // Clearing the field afterwards lets later calls tell that no wait is pending.
            if (_ftueWaitCoroutine != null)
            {
                AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(_ftueWaitCoroutine);
                _ftueWaitCoroutine = null;
            }
        }

        private System.Collections.IEnumerator WaitForFtueToSettle()
        {
            // Without a tutorial manager or its animator, the loop below doesn't wait at all.
            var ftue = ManagerSingleton<FTUEManager>.instance;
            var animator = ftue != null ? ftue.GetComponent<Animator>() : null;

            // Wait while the FTUE runs and its animator is still disabled.
            while (FTUEHook.FtueIsRunning && animator != null && !animator.enabled)
                yield return null;

            // One extra frame passes after the animator turns on before anything is spoken.
            yield return null;

            // While a tutorial state has claimed speech, the announcement is dropped so it doesn't
            // talk over that state.
            if (FTUEHook.FtueSpeechClaimingStateActive) { _ftueWaitCoroutine = null; yield break; }

            _ftueWaitCoroutine = null;
            // Re-checked because the screen may have been deactivated or emptied during the wait.
            if (_active && _groups.Count > 0) Announce();
        }

        /// <summary>
        /// Walks up the base types because a private field declared on a base class isn't found
        /// through the derived type. Returns null for a null instance, a missing field, or a value
        /// that isn't a T.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class
        {
            if (instance == null) return null;
            var t = instance.GetType();
            for (Type c = t; c != null; c = c.BaseType)
            {
                var f = c.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        /// <summary>
        /// Untyped variant for values the class-constrained ReadField can't return, such as the int
        /// item count.
        /// </summary>
        private static object ReadFieldObj(object instance, string name)
        {
            if (instance == null) return null;
            var t = instance.GetType();
            for (Type c = t; c != null; c = c.BaseType)
            {
                var f = c.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance);
            }
            return null;
        }

        /// <summary>
        /// A static method group, so every group shares one Back handler.
        /// </summary>
        private static void OpenOverflowMenu()
        {
            HUBOverflowMenuScreen.TryOpen();
        }

        /// <summary>Top-to-bottom, left-to-right sort key in screen space.</summary>
        private static float ReadingOrder(Transform t)
        {
            // A higher y sorts first, then a smaller x. Example: (x 50, y 300) gives -2999950,
            // (400, 300) gives -2999600, and (0, 200) gives -2000000, in that order.
            var p = t.position;
            return -p.y * 10000f + p.x;
        }
    }
}
