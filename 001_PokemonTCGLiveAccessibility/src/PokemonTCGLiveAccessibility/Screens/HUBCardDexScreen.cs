/*
 * Makes the Card Dex screen usable by keyboard and speech. Harmony postfixes on the controller's
 * OnActivate and OnDeactivate register this handler with the ScreenRouter, and CacheRefs then
 * pulls the game's private UI references by reflection. RebuildGroups sorts the visible controls
 * into ordered navigation sections: top nav, Series, the set carousel, View and the card grid.
 * Each frame, Tick hands input to the series or sort picker if the game has one open. Otherwise it
 * rebuilds when the content signature changes, or routes Tab, arrows and Enter between and into
 * the groups. While the game's first-time tutorial (FTUE) runs, the groups are replaced by a
 * single group around the tutorial's focused element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using TPCI.Localization;
using TPCI.Rainier.CardDex;
using TPCI.Rainier.FTUE;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.CardDex;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Card Dex tab — HUBCardDexScreenController.
    // Groups: top nav | series selector button + info (above the carousel) |
    // set-completion carousel | view controls | grid of card tiles.
    internal sealed class HUBCardDexScreen : IScreenHandler
    {
        /// <summary>
        /// The one live handler, set by the constructor so the static Harmony postfixes and the
        /// FTUE event have an object to work on.
        /// </summary>
        private static HUBCardDexScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// Set by Activate_Postfix and cleared by Deactivate_Postfix. Tick treats null as "screen
        /// gone" and deregisters itself.
        /// </summary>
        private HUBCardDexScreenController _controller;
        private HUBCollectionsScreenController _collectionsController;
        private CollectionSetCarousel _carousel;
        private CardDexSeriesSelector _seriesSelector;
        private CardCollectionGalleryView _galleryView;
        private LocText _seriesTitle;
        private Button _seriesBtn, _infoBtn;
        /// <summary>
        /// The first Selectable under the collections controller's classificationToggle, inactive
        /// ones included. ActivateControl and ControlLabel treat it as the View button.
        /// </summary>
        private Selectable _masterSel;
        private bool _active;
        private Mode _mode = Mode.Normal;
        private readonly List<INavSection> _groups = new List<INavSection>();
        /// <summary>
        /// Indexes into _groups. A value of -1 means that group was not built on the last rebuild,
        /// so comparisons against _activeGroup never match it.
        /// </summary>
        private int _activeGroup = -1, _seriesGroupIndex = -1, _viewGroupIndex = -1, _gridGroupIndex = -1;
        private KeyboardNavigator _topNav, _seriesNav, _viewNav;
        /// <summary>
        /// Position within _seriesData while the series picker is open. It is reset to the loaded
        /// series each time the picker opens.
        /// </summary>
        private int _seriesPickIndex;
        private List<CardDexSeriesObjectsData> _seriesData = new List<CardDexSeriesObjectsData>();
        /// <summary>
        /// Built when sort mode is entered. It holds the overlay's controls as they were when the
        /// overlay opened.
        /// </summary>
        private KeyboardNavigator _sortNav;

        private string _structureAtPause = string.Empty;       // structure when we paused
        private int _indexAtPause = -1;                        // grid position when we paused
        /// <summary>
        /// ContentSig at the last rebuild. Tick compares against it each frame to notice set,
        /// series, classification or card-count changes made by the game.
        /// </summary>
        private string _lastContentSig = string.Empty;

        /// True once at least one announce has fired for this screen instance.
        /// Re-entries on Deactivate/Activate cycles should not re-read the
        /// screen summary — the user's already been told what's there.
        private bool _hasAnnouncedAtAll;

        /// <summary>
        /// The FTUE element the current single group was built around. OnFtueFocusChanged uses it
        /// to ignore events that repeat the same target.
        /// </summary>
        private Selectable _lastFtueTarget;
        private bool _subscribedToFtue;
        /// <summary>
        /// Handle of the running WaitForFtueToSettle coroutine, or null. It lets a later pass or
        /// OnExit stop the wait before it announces.
        /// </summary>
        private Coroutine _ftueWaitCoroutine;

        /// <summary>
        /// Selects which input path Tick runs. The picker modes are entered when the game's own
        /// overlays are detected open, and dropped back to Normal when they close.
        /// </summary>
        private enum Mode
        {
            Normal,
            SeriesPicker,
            SortPicker,
        }

        /// <summary>
        /// The constructor also publishes itself as _instance. A second construction would replace
        /// the handler the postfixes use.
        /// </summary>
        public HUBCardDexScreen(ScreenRouter router) { _router = router; _instance = this; }
        public string Name { get; } = "Card Dex";

        /// <summary>
        /// Constructs the handler and patches the controller. If OnActivate cannot be resolved,
        /// nothing is patched and the handler is never activated. A missing OnDeactivate only skips
        /// the exit hook.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new HUBCardDexScreen(router);
            var show = AccessTools.Method(typeof(HUBCardDexScreenController), "OnActivate");
            if (show == null) { Log.Error("HUBCardDexScreen: could not resolve HUBCardDexScreenController.OnActivate"); return; }
            harmony.Patch(show, postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBCardDexScreen), nameof(Activate_Postfix))));
            var hide = AccessTools.Method(typeof(HUBCardDexScreenController), "OnDeactivate");
            if (hide != null)
            {
                harmony.Patch(hide, postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBCardDexScreen), nameof(Deactivate_Postfix))));
            }
            Log.Info("HUBCardDexScreen installed");
        }

        /// <summary>
        /// Runs after every OnActivate, so references are re-read even on repeated activations. The
        /// router is only notified on the inactive-to-active edge.
        /// </summary>
        static void Activate_Postfix(HUBCardDexScreenController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            _instance.CacheRefs();
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
        }
        /// <summary>
        /// Ignores deactivation of any controller other than the one cached, so a stale instance
        /// shutting down cannot unregister the current screen.
        /// </summary>
        static void Deactivate_Postfix(HUBCardDexScreenController __instance)
        {
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        /// <summary>
        /// Each ReadField returns null when a field is absent or of another type. Every later use
        /// of these references null-checks them instead of failing. The gallery and classification
        /// toggle hang off the collections controller, so they are null whenever that controller
        /// is.
        /// </summary>
        private void CacheRefs()
        {
            if (_controller == null) return;
            _carousel = ReadField<CollectionSetCarousel>(_controller, "_collectionSetCarousel");
            _seriesSelector = ReadField<CardDexSeriesSelector>(_controller, "_cardDexSeriesSelector");
            _seriesTitle = ReadField<LocText>(_controller, "_seriesTitle");
            _seriesBtn = ReadField<Button>(_controller, "_dexSeriesSelectBtn");
            _infoBtn = ReadField<Button>(_controller, "_cardDexInfoBtn");
            _collectionsController = ReadField<HUBCollectionsScreenController>(_controller, "collectionsScreenController");
            _galleryView = _collectionsController != null ? ReadField<CardCollectionGalleryView>(_collectionsController, "_cardCollectionGalleryView") : null;
            var master = _collectionsController != null ? ReadField<Component>(_collectionsController, "classificationToggle") : null;
            _masterSel = master != null ? master.GetComponentInChildren<Selectable>(true) : null;
        }

        /// <summary>
        /// Replaces all navigation with one group holding only the tutorial's focused element. If
        /// that element is missing or inactive, _groups stays empty and Tick returns before reading
        /// any keys.
        /// </summary>
        private void RebuildForFtue()
        {
            // Cancel settlement wait from any prior pass.
            CancelFtueSettlementWait();

            _groups.Clear();
            _activeGroup = -1;
            _seriesGroupIndex = _viewGroupIndex = _gridGroupIndex = -1;
            // The signature is cleared so that, once the FTUE ends, Tick rebuilds the normal
            // groups.
            _lastContentSig = string.Empty;
            var target = FTUEHook.FocusedElement;
            _lastFtueTarget = target;
            if (target == null || !target.isActiveAndEnabled) return;
            var group = AddGroup(new List<Selectable> { target }, null);
            // The flag is set only when the target is a Toggle, and cleared for any other
            // Selectable.
            group.RadioToggleMode = target is Toggle;
            _activeGroup = 0;
            _groups[0].FocusFirst(announce: true);
        }

        /// <summary>
        /// The guard keeps repeated OnEnter calls from adding the same handler to the event more
        /// than once.
        /// </summary>
        private void SubscribeToFtue()
        {
            if (_subscribedToFtue) return;
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        /// <summary>
        /// Rebuilds only while the tutorial is running and the focused element actually changed.
        /// Once the tutorial ends, the cleared content signature makes Tick do the normal rebuild
        /// instead.
        /// </summary>
        private void OnFtueFocusChanged()
        {
            if (!_active || _controller == null) return;
            if (FTUEHook.FocusedElement == _lastFtueTarget) return;
            if (FTUEHook.FtueIsRunning) RebuildForFtue();
        }

        /// <summary>
        /// Cancelling first ensures at most one wait is pending. The coroutine runs on the game's
        /// AnywhereCoroutine runner, not on a MonoBehaviour of this screen.
        /// </summary>
        private void StartFtueSettlementWait()
        {
            CancelFtueSettlementWait();
            _ftueWaitCoroutine = TPCI.Coroutines.AnywhereCoroutine.Instance.unmanaged
                .StartCoroutine(WaitForFtueToSettle());
        }

        private void CancelFtueSettlementWait()
        {
            if (_ftueWaitCoroutine != null)
            {
                TPCI.Coroutines.AnywhereCoroutine.Instance.unmanaged
                    .StopCoroutine(_ftueWaitCoroutine);
                _ftueWaitCoroutine = null;
            }
        }

        /// <summary>
        /// Poll while the FTUE runs and its Animator is disabled, then wait one
        /// extra frame and announce.
        /// </summary>
        private System.Collections.IEnumerator WaitForFtueToSettle()
        {
            // If the manager or its Animator is missing, the loop below exits at once and only the
            // extra frame is waited.
            var manager = FTUEManager.instance;
            var animator = manager != null ? manager.GetComponent<Animator>() : null;
            // Waits frame by frame while the tutorial is running with its Animator disabled, and
            // stops as soon as any of the three conditions fails.
            while (FTUEHook.FtueIsRunning
                   && animator != null
                   && !animator.enabled)
            {
                yield return null;
            }
            // Extra frame before announcing.
            yield return null;

            // Game committed to attention-stealing speech. Don't pile ours on
            // top — skip.
            if (FTUEHook.FtueSpeechClaimingStateActive)
            {
                // The handle is cleared on both exits, so a later Cancel does not try to stop a
                // coroutine that has already finished.
                _ftueWaitCoroutine = null;
                yield break;
            }
            _ftueWaitCoroutine = null;
            // The screen may have exited or been emptied during the wait, so both are checked
            // again before speaking.
            if (_active && _groups.Count > 0) Announce();
        }

        /// <summary>
        /// Focus is placed silently first; speech then comes either from Announce right away or
        /// from the settlement wait once the tutorial's animation has settled.
        /// </summary>
        public void OnEnter()
        {
            SubscribeToFtue();
            // Mid-FTUE: if there's a live focused element, build a single-
            // group nav rooted at it. Otherwise fall through to normal path.
            if (FTUEHook.FtueIsRunning && FTUEHook.FocusedElement is var live
                && live != null && live.isActiveAndEnabled)
            {
                RebuildForFtue();
                return;
            }
            RebuildGroups();
            if (_groups.Count == 0) return;
            // Lands on the card grid when it exists, otherwise on the last group built.
            _activeGroup = PickDefaultGroup();
            _groups[_activeGroup].FocusFirst(announce: false);
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }
            Announce();
        }

        /// <summary>
        /// Like OnEnter, but keeps the previous active group when it is still in range, and
        /// compares the group layout against the snapshot OnExit took.
        /// </summary>
        public void OnResume()
        {
            _mode = Mode.Normal;
            if (FTUEHook.FtueIsRunning && FTUEHook.FocusedElement is var live2
                && live2 != null && live2.isActiveAndEnabled)
            {
                RebuildForFtue();
                return;
            }
            RebuildGroups();
            if (_groups.Count == 0) return;
            // A rebuild can leave fewer groups than before. An out-of-range index falls back to
            // the default group.
            if (_activeGroup < 0 || _activeGroup >= _groups.Count) _activeGroup = PickDefaultGroup();
            _groups[_activeGroup].FocusFirst(announce: false);
            if (FTUEHook.FtueIsRunning)
            {
                StartFtueSettlementWait();
                return;
            }

            // Restore grid position silently, so the user's first nav key
            // continues from where they were.
            if (_indexAtPause >= 0 && _activeGroup >= 0 && _activeGroup < _groups.Count)
            {
                var grid = _groups[_activeGroup] as CardDexGridSection;
                grid?.RestoreIndex(_indexAtPause);
            }

            // The structure is the per-group item counts, for example "6,2,1,3,40". If any group's
            // count differs from the paused value, the full announce runs. Otherwise focus is
            // restored without speech.
            if (StructureSignature() != _structureAtPause)
            {
                Announce();
                return;
            }
            RestoreGroupFocus();
        }

        /// <summary>
        /// Snapshots the layout and the active group's position so OnResume can tell whether the
        /// page changed while the screen was away.
        /// </summary>
        public void OnExit()
        {
            // If we're still mid-FTUE settlement wait, kill the coroutine —
            // there's no longer a screen to focus when it would have resumed.
            CancelFtueSettlementWait();
            _structureAtPause = StructureSignature();
            // The stored value is -1 when there are no groups or the active index is out of range.
            _indexAtPause = _groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count
                ? _groups[_activeGroup].Index : -1;
        }

        /// <summary>
        /// Expects _activeGroup to be a valid index. OnResume only reaches it after the range check
        /// above.
        /// </summary>
        private void RestoreGroupFocus() =>
            _groups[_activeGroup].RefocusCurrent(announce: false, interrupt: true);

        /// <summary>
        /// Example: groups top nav, Series, Sets and View with no grid give index 3, the last. It
        /// returns 0 for an empty list, so callers check Count first.
        /// </summary>
        private int PickDefaultGroup()
        {
            if (_gridGroupIndex >= 0 && _gridGroupIndex < _groups.Count) return _gridGroupIndex;
            return _groups.Count > 0 ? _groups.Count - 1 : 0;
        }

        public void RespeakAll()
        {
            if (_groups.Count == 0) return;
            // Explicit "tell me everything" — always speak the summary, even
            // if we've announced before.
            _router.Speech.Say(ScreenSummary(), interrupt: true);
            _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: false);
        }

        /// <summary>
        /// Lookup keys are "tcg_" plus the lower-cased loaded id. With both found it yields "Card
        /// Dex, &lt;series&gt;, &lt;set&gt;". A blank series lookup falls back to the on-screen
        /// series title, while the set has no fallback and is simply left out.
        /// </summary>
        private string ScreenSummary()
        {
            var parts = new List<string> { "Card Dex" };
            var series = CardDexText.Loc("tcg_" + (HUBCardDexScreenController.LoadedSeriesId ?? "").ToLowerInvariant());
            if (string.IsNullOrWhiteSpace(series) && _seriesTitle != null) series = Clean(_seriesTitle);
            if (!string.IsNullOrWhiteSpace(series)) parts.Add(series);
            var set = CardDexText.Loc("tcg_" + (HUBCardDexScreenController.LoadedSetId ?? "").ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(set)) parts.Add(set);
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Returns "CardDex|dead" without a controller. Otherwise it combines the mode, active
        /// group, position inside that group and the content signature, so a change in any of them
        /// gives a different string.
        /// </summary>
        public string StateSignature()
        {
            if (_controller == null) return "CardDex|dead";
            int i = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            return $"CardDex|{_mode}|{_activeGroup}|{i}|{ContentSig()}";
        }

        /// <summary>
        /// One entry per group, in group order. Items changing inside a group without changing its
        /// count leave the signature unchanged.
        /// </summary>
        private string StructureSignature() => string.Join(",", _groups.Select(g => g.Count));

        /// <summary>
        /// The order matters. The controller check comes first, then window focus, then open
        /// pickers, which take all keys, then a picker-closing refocus, then content changes, and
        /// only then navigation keys.
        /// </summary>
        public void Tick()
        {
            // A null controller means the deactivate postfix ran, so the handler leaves the router
            // instead of reading destroyed UI.
            if (_controller == null) { _active = false; _router.Deactivate(this); return; }
            // Gate input on Unity focus, so keys don't fire on a screen the
            // user isn't even looking at.
            if (!Application.isFocused) return;
            if (SeriesOpen()) { TickSeriesPicker(); return; }
            if (SortOpen()) { TickSortPicker(); return; }
            // Mode stays non-Normal only while a picker is open. The first frame after both are
            // closed restores and re-speaks the group focus.
            if (_mode != Mode.Normal)
            {
                // A picker closed — put focus back on the active group.
                _mode = Mode.Normal;
                if (_groups.Count > 0 && _activeGroup >= 0 && _activeGroup < _groups.Count)
                    _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: true);
            }

            // Game swapped something out from under the nav (set, series,
            // classification or card count change). Rebind structure and
            // refocus the active group. Suppressed mid-FTUE.
            if (!FTUEHook.FtueIsRunning)
            {
                string sig = ContentSig();
                if (sig != _lastContentSig)
                {
                    _lastContentSig = sig;
                    OnContentChanged();
                    return;
                }
            }
            if (_groups.Count == 0) return;
            var nav = _groups[_activeGroup];

            // Overflow menu — Escape or Backspace.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                OpenOverflowMenu();
                return;
            }

            // Tab/Shift+Tab cycles groups
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (_groups.Count > 1)
                {
                    // Adding Count before the modulo keeps the result non-negative, because C# %
                    // keeps the sign. With 5 groups, Shift+Tab from group 0 gives (0 - 1 + 5) % 5
                    // = 4, wrapping to the grid.
                    _activeGroup = (_activeGroup + (back ? -1 : 1) + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(interruptPrior: true);
                }
                return;
            }

            // Up at top row of group N hops to last row of group N-1.
            // Down at bottom row of group N hops to first row of group N+1.
            if (Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && nav.IsAtTopRow)
            {
                // The column is carried across so moving between groups keeps roughly the same
                // horizontal position.
                int col = nav.CurrentColumn;
                _activeGroup--;
                _groups[_activeGroup].FocusLastRow(col, announce: true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow) && _activeGroup < _groups.Count - 1 && nav.IsAtBottomRow)
            {
                int col = nav.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(col, announce: true);
                return;
            }

            // Series + view groups: Enter/Space activates the focused control.
            if (_activeGroup == _seriesGroupIndex || _activeGroup == _viewGroupIndex)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
                {
                    ActivateControl(nav);
                    return;
                }
            }

            nav.Tick();
        }

        /// <summary>
        /// In the Series group, any focused control toggles the series selector menu. In the View
        /// group, the info button and master toggle get dedicated actions. Exceptions are logged,
        /// not rethrown, so a failing game call cannot break the per-frame Tick.
        /// </summary>
        private void ActivateControl(INavSection nav)
        {
            try
            {
                if (_activeGroup == _seriesGroupIndex)
                {
                    _seriesSelector?.ToggleSelectionMenu();
                    return;
                }
                // Current is only available when the group is a KeyboardNavigator. Any other
                // section type makes s null and does nothing.
                var s = (nav as KeyboardNavigator)?.Current;
                if (s == null) return;
                // Info button: invoke its onClick directly.
                if (s == _infoBtn) { _infoBtn.onClick?.Invoke(); return; }
                // Classification toggle: go through the controller's own
                // ToggleClassificationAndRefreshDisplay.
                if (_masterSel != null && s == _masterSel)
                {
                    _collectionsController?.ToggleClassificationAndRefreshDisplay();
                    return;
                }
                // Other view controls open/close the gallery's sorting overlay.
                if (_masterSel != null)
                {
                    _galleryView?.ToggleLandscapeSortingOverlay();
                    return;
                }
                // The generic toggle flip or button click is reached only when no master
                // classification selectable was found.
                if (s is Toggle t) t.isOn = !t.isOn;
                else if (s is Button b) b.onClick?.Invoke();
            }
            catch (Exception e) { Log.Error("CardDex ActivateControl: " + e.Message); }
        }

        /// <summary>
        /// Only the first announce per handler instance speaks the screen summary. Later ones just
        /// re-speak the focused control with interruption.
        /// </summary>
        private void Announce()
        {
            if (_groups.Count == 0) return;
            if (!_hasAnnouncedAtAll)
            {
                // First real announce for this screen instance — give the
                // user the summary, then queue the focused item behind it
                // without interrupting.
                _router.Speech.Say(ScreenSummary(), interrupt: true);
                _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: false);
                _hasAnnouncedAtAll = true;
                return;
            }
            // Subsequent calls — skip the screen summary and just re-anchor
            // on whatever control is focused.
            _groups[_activeGroup].RefocusCurrent(announce: true, interrupt: true);
        }

        /// <summary>
        /// Groups are appended in screen order: top nav, Series, carousel, View, grid. Each is
        /// optional, and its index is recorded as it is added so later lookups match positions in
        /// _groups.
        /// </summary>
        private void RebuildGroups()
        {
            _groups.Clear(); _seriesGroupIndex = _viewGroupIndex = _gridGroupIndex = -1;
            _topNav = _seriesNav = _viewNav = null;
            // The signature is still recorded with no controller, so Tick does not see a change
            // and rebuild again on the next frame.
            if (_controller == null) { _lastContentSig = ContentSig(); return; }

            var known = new HashSet<Selectable>();

            // Persistent top nav buttons + Settings, only those that are
            // active and interactable.
            var hub = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (hub != null)
            {
                var buttons = new List<Selectable>();
                var navs = ReadField<List<PersistentNavButtonGroup>>(hub, "persistentNavButtons");
                if (navs != null) foreach (var pnb in navs)
                {
                    var b = pnb != null ? ReadField<Button>(pnb, "navButton") : null;
                    // Only visible, interactable nav buttons are listed, so disabled tabs are
                    // never reachable by keyboard.
                    if (b != null && b.isActiveAndEnabled && b.IsInteractable()) buttons.Add(b);
                }
                var settingsT = ReadField<Transform>(hub, "settingsButton");
                var settingsBtn = settingsT != null ? settingsT.GetComponent<Button>() : null;
                if (settingsBtn != null && settingsBtn.isActiveAndEnabled && settingsBtn.IsInteractable()) buttons.Add(settingsBtn);
                if (buttons.Count > 0)
                {
                    var ordered = buttons.OrderBy(s => ReadingOrder(s.transform)).ToList();
                    // Top-nav buttons are marked known, so the chrome sweep below cannot list them
                    // a second time.
                    foreach (var s in ordered) known.Add(s);
                    _topNav = AddGroup(ordered, UiLabels.TopNavLabel);
                }
            }

            // Page-level chrome — controls above the carousel go to the
            // Series group, the rest to the View group.
            float divideY = _carousel != null ? _carousel.transform.position.y : float.NaN;
            var pageItems = new List<Selectable>();
            var galleryItems = new List<Selectable>();
            foreach (var s in ChromeControls(known))
            {
                if (!float.IsNaN(divideY) && s.transform.position.y > divideY) pageItems.Add(s);
                else galleryItems.Add(s);
            }
            if (pageItems.Count > 0)
            {
                var ordered = pageItems.OrderBy(s => ReadingOrder(s.transform)).ToList();
                _seriesNav = AddGroup(ordered, ControlLabel, groupName: "Series");
                _seriesGroupIndex = _groups.Count - 1;
            }
            if (_carousel != null)
            {
                // The classification is passed as a method, so the carousel section can read the
                // current value each time it is asked.
                _groups.Add(new CardDexCarouselSection(_router.Speech, _carousel, CurrentClassification));
                Log.Info($"Card Dex group {_groups.Count} [Sets]: carousel");
            }
            if (galleryItems.Count > 0)
            {
                var ordered = galleryItems.OrderBy(s => ReadingOrder(s.transform)).ToList();
                _viewNav = AddGroup(ordered, ControlLabel, groupName: "View");
                _viewGroupIndex = _groups.Count - 1;
            }
            if (_galleryView != null)
            {
                // OpenCardDetail is handed to the grid as its callback for opening a card stack.
                _groups.Add(new CardDexGridSection(_router.Speech, _galleryView, OpenCardDetail));
                _gridGroupIndex = _groups.Count - 1;
                Log.Info($"Card Dex group {_groups.Count} [Card collection]: grid");
            }
            _lastContentSig = ContentSig();
        }

        /// <summary>
        /// Collects the remaining Button and Toggle controls from both controllers' active
        /// subtrees. It excludes those owned by the carousel, grid, series list or sort overlay,
        /// and any listed in `known`. The explicit buttons are added first, but the result is
        /// re-sorted by reading order afterwards.
        /// </summary>
        private List<Selectable> ChromeControls(HashSet<Selectable> known)
        {
            var result = new List<Selectable>();
            var seen = new HashSet<Selectable>(known);
            Transform carouselT = _carousel != null ? _carousel.transform : null;
            Transform gridT = GridScrollerTransform();
            Transform seriesListT = _seriesSelector != null ? _seriesSelector.transform : null;
            var overlay = _galleryView != null ? _galleryView.SortingOverlay : null;
            Transform sortT = overlay != null ? overlay.transform : null;
            void Add(Selectable s)
            {
                // Skip nulls, duplicates and inactive controls; `seen` only
                // gets updated for items that pass every filter below.
                if (s == null || seen.Contains(s) || !s.isActiveAndEnabled) return;
                if (!(s is Button) && !(s is Toggle)) return;
                if (carouselT != null && s.transform.IsChildOf(carouselT)) return; // carousel ≠ "page-level"
                if (gridT != null && s.transform.IsChildOf(gridT)) return; // gallery cells belong to the grid group
                if (seriesListT != null && s.transform.IsChildOf(seriesListT)) return; // series rows open via the Series button
                if (sortT != null && s.transform.IsChildOf(sortT)) return; // sort panel items open via the Sort button
                // A toggle that contains the master classification toggle —
                // the master toggle already covers it.
                if (s is Toggle && _masterSel != null && s != _masterSel && _masterSel.transform.IsChildOf(s.transform)) return;
                seen.Add(s); result.Add(s);
            }
            // These three are added even if they lie outside the swept subtrees. Duplicates from
            // the sweep are then dropped by `seen`.
            Add(_seriesBtn); Add(_infoBtn); Add(_masterSel);
            // Sweep both the controller and the collections controller
            // descendant trees for the remaining controls.
            foreach (var root in new Component[] { _controller, _collectionsController })
            {
                if (root == null) continue;
                // The `false` argument limits the sweep to active objects. Add then checks each
                // control's own enabled state.
                foreach (var s in root.GetComponentsInChildren<Selectable>(false)) Add(s);
            }
            return result;
        }

        /// <summary>The transform of the gallery's scroller content window.</summary>
        private Transform GridScrollerTransform()
        {
            // Reads the gallery's private contentWindow. Its transform is used to tell grid cells
            // apart from chrome.
            if (_galleryView == null) return null;
            var window = ReadField<Component>(_galleryView, "contentWindow");
            return window != null ? window.transform : null;
        }

        // --- signatures & rebuild on change ----------------------------------------------------------

        private CardDexClassification CurrentClassification() =>
            _collectionsController != null ? _collectionsController.GetCardDexClassification() : CardDexClassification.REGULAR;

        /// <summary>
        /// Example: series "A", set "B", the REGULAR classification and a 120-item collection give
        /// "A|B|REGULAR|120". The card count stays 0 when curCollection is missing or not an
        /// ICollection. Reflection errors are swallowed so the signature is always produced.
        /// </summary>
        private string ContentSig()
        {
            if (_controller == null) return "none";
            // Series, set, classification and the gallery's card count.
            string set = HUBCardDexScreenController.LoadedSetId ?? "";
            string series = HUBCardDexScreenController.LoadedSeriesId ?? "";
            string classification = CurrentClassification().ToString();
            int cardCount = 0;
            try
            {
                var overlaps = _galleryView != null ? ReadField<object>(_galleryView, "curCollection") as System.Collections.ICollection : null;
                if (overlaps != null) cardCount = overlaps.Count;
            }
            catch { }
            return $"{series}|{set}|{classification}|{cardCount}";
        }

        /// <summary>
        /// Keeps the same group position across the rebuild, clamped to the new count. If the old
        /// index was 4 and only 3 groups remain, focus moves to group 2. A prior -1 picks the
        /// default group.
        /// </summary>
        private void OnContentChanged()
        {
            // Rebind groups and refocus the active one.
            int keep = _activeGroup;
            RebuildGroups();
            if (_groups.Count == 0) { _activeGroup = -1; return; }
            _activeGroup = Mathf.Clamp(keep < 0 ? PickDefaultGroup() : keep, 0, _groups.Count - 1);
            _groups[_activeGroup].RefocusCurrent(announce: false, interrupt: true);
        }

        // --- card detail -----------------------------------------------------------------------------

        private void OpenCardDetail(ArchetypeDBCards stack)
        {
            // Hands the gallery to the purchase-card overlay before calling Setup with the chosen
            // stack. Nothing happens if the overlay manager, the overlay or the gallery is
            // missing, and errors are only logged.
            try
            {
                var manager = OverlayManager.instance;
                var overlay = manager != null ? manager.cardDexPurchaseCardOverlay : null;
                if (overlay != null && _galleryView != null)
                {
                    overlay.SetAdjacentProvider(_galleryView);
                    overlay.Setup(stack);
                }
            }
            catch (Exception e) { Log.Error("CardDex OpenCardDetail: " + e.Message); }
        }

        // --- series picker ---------------------------------------------------------------------------

        private bool SeriesOpen()
        {
            // The selector's isOpen field is read by reflection. A missing field, a non-bool value
            // or an exception all count as closed.
            try { return _seriesSelector != null && ReadField<object>(_seriesSelector, "isOpen") is bool b && b; } catch { return false; }
        }

        /// <summary>
        /// The first frame in this mode loads the entries, starts on the loaded series and speaks
        /// "Series" followed by that entry. Up and Down stop at the ends without wrapping. Escape
        /// closes the game overlay, and the next Tick then sees it closed and returns to Normal.
        /// </summary>
        private void TickSeriesPicker()
        {
            if (_mode != Mode.SeriesPicker) { _mode = Mode.SeriesPicker; _seriesData = SeriesEntries(); _seriesPickIndex = SelectedSeriesIndex(); _router.Speech.Say("Series", interrupt: true); AnnounceSeriesPick(false); }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            { _seriesSelector?.CloseSeriesOverlay(); return; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { if (_seriesPickIndex < _seriesData.Count - 1) { _seriesPickIndex++; AnnounceSeriesPick(true); } return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { if (_seriesPickIndex > 0) { _seriesPickIndex--; AnnounceSeriesPick(true); } return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Select the chosen entry through its own select callback.
                var entry = (_seriesPickIndex >= 0 && _seriesPickIndex < _seriesData.Count) ? _seriesData[_seriesPickIndex] : null;
                try
                {
                    // The entry's own callback receives its progress and id, so selection follows
                    // the game's normal path. The resulting series change then reaches the groups
                    // through the content signature.
                    entry?.onSelectSeries?.Invoke(entry.seriesProgress, entry.seriesId);
                }
                catch (Exception e) { Log.Error("CardDex series select: " + e.Message); }
                return;
            }
        }

        /// <summary>
        /// The field is enumerated as key/value-style items, and each item's Value property is
        /// read. Items without that property, or of another type, are skipped. A missing field
        /// gives an empty list.
        /// </summary>
        private List<CardDexSeriesObjectsData> SeriesEntries()
        {
            var raw = _seriesSelector != null ? ReadField<object>(_seriesSelector, "_cardDexSeriesObjectsData") : null;
            var result = new List<CardDexSeriesObjectsData>();
            if (raw is System.Collections.IEnumerable e)
                foreach (var item in e)
                    if (item?.GetType().GetProperty("Value")?.GetValue(item) is CardDexSeriesObjectsData d) result.Add(d);
            return result;
        }
        /// <summary>
        /// Falls back to 0 when the loaded series is not in the list, and also when the list is
        /// empty.
        /// </summary>
        private int SelectedSeriesIndex()
        {
            string sel = HUBCardDexScreenController.LoadedSeriesId;
            for (int i = 0; i < _seriesData.Count; i++) if (_seriesData[i].seriesId == sel) return i;
            return 0;
        }

        /// <summary>
        /// Example output: "&lt;series name&gt;, 40 of 120 collected, selected, 2 of 5". The
        /// progress part uses the current classification and is omitted if any link in the chain is
        /// null or throws. "selected" marks the series that is loaded.
        /// </summary>
        private void AnnounceSeriesPick(bool interrupt)
        {
            if (_seriesPickIndex < 0 || _seriesPickIndex >= _seriesData.Count) return;
            var entry = _seriesData[_seriesPickIndex];
            // A null localization result falls back to the raw series id, then to the word
            // "Series".
            string name = CardDexText.Loc("tcg_" + (entry.seriesId ?? "").ToLowerInvariant()) ?? entry.seriesId ?? "Series";
            var parts = new List<string> { name };
            try
            {
                if (entry.seriesProgress != null && entry.seriesProgress.SeriesProgress != null &&
                    entry.seriesProgress.SeriesProgress.TryGetValue(CurrentClassification(), out var p) && p != null)
                    parts.Add($"{p.CardProgress} of {p.CardTotal} collected");
            }
            catch { }
            if (entry.seriesId == HUBCardDexScreenController.LoadedSeriesId) parts.Add("selected");
            parts.Add($"{_seriesPickIndex + 1} of {_seriesData.Count}");
            _router.Speech.Say(string.Join(", ", parts), interrupt);
        }

        // --- sort picker (the gallery's sort overlay panel, open while its UI blocker is active) -----

        private bool SortOpen()
        {
            // The sort overlay counts as open while the gallery's sortUIBlocker object is active.
            // A missing blocker or any exception counts as closed.
            try { var b = _galleryView != null ? ReadField<GameObject>(_galleryView, "sortUIBlocker") : null; return b != null && b.activeSelf; } catch { return false; }
        }

        /// <summary>
        /// A fresh navigator is built whenever sort mode is entered. It is a flat vertical list of
        /// the overlay's active buttons and toggles in reading order, and Back closes the overlay.
        /// Tick then drives it every frame until SortOpen turns false.
        /// </summary>
        private void TickSortPicker()
        {
            if (_mode != Mode.SortPicker || _sortNav == null)
            {
                _mode = Mode.SortPicker;
                var overlay = _galleryView != null ? _galleryView.SortingOverlay : null;
                var items = overlay != null
                    ? overlay.GetComponentsInChildren<Selectable>(false)
                        .Where(s => (s is Button || s is Toggle) && s.isActiveAndEnabled)
                        .OrderBy(s => ReadingOrder(s.transform)).ToList()
                    : new List<Selectable>();
                _sortNav = new KeyboardNavigator(_router.Speech) { AllowTab = true };
                _sortNav.SetItems(items);
                _sortNav.ForceFlatVertical();
                _sortNav.OnBack = () => _galleryView?.CloseSortingOverlay();
                _router.Speech.Say("Sort by", interrupt: true);
                _sortNav.FocusFirst(announce: true, interruptPrior: false);
            }
            _sortNav.Tick();
        }

        // --- labels & helpers -------------------------------------------------------------------------

        private string ControlLabel(Selectable s)
        {
            // Label resolver for the Series and View groups. The info button gets a fixed label,
            // and Series members speak the current series name, from the title text or else the
            // localized id. The master toggle speaks its own visible text. Everything else uses
            // the navigator's default label.
            if (s == _infoBtn) return "Card dex key, information";
            if (_seriesNav != null && _seriesNav.Items.Contains(s))
            {
                string t = _seriesTitle != null ? Clean(_seriesTitle) : null;
                if (string.IsNullOrWhiteSpace(t)) t = CardDexText.Loc("tcg_" + (HUBCardDexScreenController.LoadedSeriesId ?? "").ToLowerInvariant());
                return !string.IsNullOrWhiteSpace(t) ? $"Series, {t}" : "Series";
            }
            if (s == _masterSel)
            {
                // View button: use _masterSel's own visible text so the label
                // tracks whatever state the game shows.
                string first = FirstLetterText(s);
                string field = string.IsNullOrWhiteSpace(first) ? "Set view" : first;
                // The label marks the master toggle unavailable when it is not interactable, since
                // it is listed even then.
                if (!s.interactable) field += ", unavailable";
                return field;
            }
            return KeyboardNavigator.DefaultLabel(s);
        }

        /// <summary>
        /// Returns the trimmed text of the first active TMP text containing at least one letter.
        /// Number-only or symbol-only labels are skipped, and null means no such text exists.
        /// </summary>
        private static string FirstLetterText(Selectable s)
        {
            foreach (var t in s.GetComponentsInChildren<TMPro.TMP_Text>(false))
            {
                if (!string.IsNullOrWhiteSpace(t.text) && t.text.Any(char.IsLetter))
                    return t.text.Trim();
            }
            return null;
        }

        /// <summary>
        /// Tab is turned off inside each group because Tick uses it to cycle groups, and Back opens
        /// the overflow menu. Only the first 20 item names are logged, to keep the log line short.
        /// </summary>
        private KeyboardNavigator AddGroup(List<Selectable> items, KeyboardNavigator.LabelResolver resolver = null, String groupName = null)
        {
            var nav = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = groupName };
            nav.SetItems(items, resolver);
            nav.OnBack = () => OpenOverflowMenu();
            _groups.Add(nav);
            var sample = string.Join(", ", items.Take(20).Select(s => s != null ? s.gameObject.name : "<null>"));
            Log.Info($"Card Dex group {_groups.Count} [{groupName ?? "-"}]: {items.Count} items — {sample}");
            return nav;
        }

        /// <summary>
        /// Returns an empty string for a null component or blank text, so callers can test the
        /// result with IsNullOrWhiteSpace alone.
        /// </summary>
        private static string Clean(LocText t)
        {
            if (t == null) return "";
            var s = t.CurrentText;
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : "";
        }

        private static void OpenOverflowMenu() => HUBOverflowMenuScreen.TryOpen();

        /// <summary>
        /// Sorts top-to-bottom, then left-to-right, because Unity world y grows upward. Example: (x
        /// 100, y 500) gives -4,999,900 and (x 0, y 400) gives -4,000,000, so the higher control
        /// comes first. Within one row, x decides the order.
        /// </summary>
        private static float ReadingOrder(Transform t)
        {
            var pos = t.position;
            return -pos.y * 10000f + pos.x;
        }

        /// <summary>
        /// Walks up the base types because GetField with NonPublic does not return private fields
        /// declared on a base class. Returns null for a null instance, a missing field, or a value
        /// that is not a T.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class
        {
            if (instance == null) return null;
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
