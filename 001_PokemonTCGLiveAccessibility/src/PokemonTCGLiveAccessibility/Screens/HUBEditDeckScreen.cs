/*
 * Turns the game's drag-only deck editor into a keyboard-and-speech screen driven through a
 * ScreenRouter. Install attaches Harmony postfixes to the controller's activate and deactivate
 * methods and to the purchase button's Setup. Those postfixes reach the single static instance,
 * give it the live controller and activate or deactivate it on the router. Tick polls keys each
 * frame and sends them to the first handler that applies: a tutorial focus, then a sort or filter
 * popup, then Tab and Escape, then the current section's navigator or card list. Deck cards are
 * held as a sorted array with a local index, while library cards are walked through the collection
 * drawer's next and previous cursor. A picked-up card lives in shared held-card fields that Tab
 * cycling, section content checks and placement all read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CardDatabase.DataAccess;
using HarmonyLib;
using MelonLoader;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Rainier;
using TPCI.Rainier.Features.DeckEditor;
using TPCI.Rainier.Features.DeckEditor.CardEditorDrag;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Accessible deck editor (HUBEditDeckController). The card lists are drag-only in the game, so
    /// this screen drives them from the keyboard:
    ///   Tab        cycle Top buttons → Categories → Deck cards → Library (Deck ↔ Library while holding)
    ///   Left/Right previous/next card of the section   Up/Down  card detail lines
    ///   I          card details          Enter      pick up the focused card, Enter again puts it down
    ///   Esc        cancel a pending move   otherwise back out of the editor
    /// Putting a card down calls the controller's AddCard / RemoveCard directly; during the tutorial
    /// the armed drop target is fired afterwards so the step advances.
    /// </summary>
    internal sealed class HUBEditDeckScreen : IScreenHandler
    {
        /// <summary>
        /// Tab walks these in declaration order when no card is held; _section records which one
        /// receives arrow and Enter keys.
        /// </summary>
        private enum Section { Top, Tabs, Deck, Library }
        /// <summary>
        /// Selects which card list a card operation works on; ToKind maps every section other than
        /// Deck to Library.
        /// </summary>
        private enum Kind { Deck, Library }

        public string Name => "Deck editor";
        public static HUBEditDeckScreen Instance => _instance;

        /// <summary>
        /// Set by the constructor. The Harmony postfixes are static and reach the screen only
        /// through this field, so a second construction replaces the first.
        /// </summary>
        private static HUBEditDeckScreen _instance;
        private readonly ScreenRouter _router;
        private HUBEditDeckController _controller;
        /// <summary>
        /// True from Activate_Postfix until deactivation. It keeps a repeated OnActivate from
        /// activating the router twice, and it gates the collection-changed and purchase-button
        /// callbacks.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Counts consecutive Tick calls in which DeckEditorIsCurrentScreen returned false; any
        /// true result resets it to zero.
        /// </summary>
        private int _notCurrentTicks;

        private KeyboardNavigator _topNav;
        private KeyboardNavigator _tabsNav;
        private GlobalCategorySelector _categorySelector;
        private Button _exchangeButton;
        /// <summary>
        /// OnEnter always enters Library first, and EnterSection replaces it with another section
        /// when the library has no content.
        /// </summary>
        private Section _section = Section.Library;
        /// <summary>
        /// Overwritten by RebuildSections whenever a category selector exists; Tick compares it
        /// with the selector every frame to notice a category change.
        /// </summary>
        private CardCategory _lastCategory = (CardCategory)(-1);

        // Deck panel: the game's CardSortHelper.SortDeck copy for the active category, indexed by
        // _deckIndex. Library panel: walked through the collection drawer's GetNextCard /
        // GetPreviousCard, with the count from GetCurrentCollectionAmount.
        private ArchetypeDBCards[] _deckCards = Array.Empty<ArchetypeDBCards>();
        /// <summary>
        /// -1 means no deck card is focused. RefreshDeck and DeckFocus keep it below
        /// _deckCards.Length.
        /// </summary>
        private int _deckIndex = -1;
        /// <summary>
        /// The library cursor: the drawer returns a card and index pair, and that pair is passed
        /// back to GetNextCard or GetPreviousCard to step from it.
        /// </summary>
        private ArchetypeDBCards _libCurrent;
        private int _libIndex = -1;
        /// <summary>
        /// Last count reported by the drawer, either from GetCurrentCollectionAmount in
        /// SyncLibCount or from OnCollectionChanged.
        /// </summary>
        private int _libCount;
        /// <summary>
        /// True while the library is entered but the drawer reports no cards. SectionHasContent
        /// counts it as content so Tab can still stop on Library, and OnCollectionChanged clears it
        /// and focuses the first card.
        /// </summary>
        private bool _libAwaitingLoad;
        /// <summary>
        /// The drawer the collection callback was added to, so a drawer is registered once and a
        /// new controller's drawer is registered again.
        /// </summary>
        private CollectionDrawer _collectionCallbackDrawer;
        /// <summary>
        /// Detail lines of the focused card, filled lazily by ReadLine and cleared by ReadCard
        /// whenever focus moves to another card.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// -1 means the card summary is current; 0 and up index into _lines.
        /// </summary>
        private int _lineIndex = -1;
        /// <summary>
        /// Spoken in place of the button's default label; ExchangeLabelFrom replaces it with the
        /// live label and cost when the button is found.
        /// </summary>
        private string _exchangeLabel = "Exchange all unowned";

        // Held card state (keyboard pickup/put-down).
        private bool _holding;
        /// <summary>
        /// The exact card row handed to AddCard or RemoveCard when the card is put down.
        /// </summary>
        private ICardDataRow _heldCard;
        private string _heldName = string.Empty;
        /// <summary>
        /// AddToDeck for a card picked up from the library, AddToInventory for one picked up from
        /// the deck. ClearHold leaves this value in place, so readers check _holding first.
        /// </summary>
        private CardDropAction _heldAction;
        /// <summary>
        /// Section the card was picked up from. Enter on it cancels the hold, and focus returns to
        /// it after placement.
        /// </summary>
        private Section _heldFrom;
        /// <summary>
        /// Ensures OnFtueFocusChanged is added to the static event once, however many times OnEnter
        /// runs.
        /// </summary>
        private bool _subscribedToFtue;
        private Selectable _lastFtueTarget;
        private string _libGroupName = "Card Library";
        private string _deckGroupName = "Deck";

        // --- tutorial guidance (only active while FTUE is running) ---
        private string _lastFtueCardId = string.Empty;
        // Non-card instructions: while the tutorial points at a button/toggle, that element is
        // auto-focused and Tab is disabled, so there is one place to press.
        private KeyboardNavigator _ftueFocusNav;
        /// <summary>
        /// While true, Tick hands every key to _ftueFocusNav and returns before the sections see
        /// any input.
        /// </summary>
        private bool _ftueFocusActive;
        /// <summary>
        /// The element currently given to _ftueFocusNav, so the same tutorial focus is announced
        /// only once.
        /// </summary>
        private Selectable _ftueFocusShown;
        // Card id the tutorial guidance jumped to; while set, Left/Right only re-read the card.
        private string _ftueCardLock = string.Empty;

        // Sort / filter popups.
        private AnimatedSetActive _sortAnim;
        private AnimatedSetActive _filterAnim;
        /// <summary>
        /// Created on first use and reused for both popups; EnterSortMode refills its items each
        /// time a popup opens.
        /// </summary>
        private KeyboardNavigator _sortNav;
        /// <summary>
        /// The popup _sortNav was built for. A switch between sort and filter rebuilds the
        /// navigator.
        /// </summary>
        private AnimatedSetActive _sortPopup;
        /// <summary>
        /// True while a popup owns input. When the popup closes, TickSortMode uses this to
        /// re-announce the section exactly once.
        /// </summary>
        private bool _sortMode;

        /// <summary>
        /// Private fields of the drop target, resolved once. CompleteFtueDrop reads and writes them
        /// with null-conditional calls, so a name that doesn't resolve is skipped rather than
        /// thrown on.
        /// </summary>
        private static readonly FieldInfo FtueDropField = AccessTools.Field(typeof(DeckEditorCardDropTarget), "ftueDrop");
        private static readonly FieldInfo HasFtueDropField = AccessTools.Field(typeof(DeckEditorCardDropTarget), "hasFtueDrop");
        private static readonly FieldInfo OrigParentField = AccessTools.Field(typeof(DeckEditorCardDropTarget), "originalParent");

        /// <summary>
        /// Creates the screen, patches the controller lifecycle and the purchase button, then
        /// installs the deck editor's overlay screens. It returns early, with the overlays not
        /// installed, if OnActivate can't be resolved.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance; the patches below rely on that rather
            // than on this expression's value.
            new HUBEditDeckScreen(router);
            var onActivate = AccessTools.Method(typeof(HUBEditDeckController), "OnActivate");
            if (onActivate == null)
            {
                Log.Error("HUBEditDeckScreen: could not resolve HUBEditDeckController.OnActivate");
                return;
            }
            harmony.Patch(onActivate, postfix: new HarmonyMethod(typeof(HUBEditDeckScreen),
                nameof(Activate_Postfix)));
            // Optional. Without this patch only Tick's not-current backstop or a null controller
            // deactivates the screen.
            var onDeactivate = AccessTools.Method(typeof(HUBEditDeckController), "OnDeactivate");
            if (onDeactivate != null)
                harmony.Patch(onDeactivate, postfix: new HarmonyMethod(typeof(HUBEditDeckScreen),
                    nameof(Deactivate_Postfix)));

            // Patched so the exchange button joins the top row once it finishes configuring,
            // instead of waiting for the next RebuildSections.
            var lpBtnSetup = AccessTools.Method(typeof(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton), "Setup");
            if (lpBtnSetup != null)
                harmony.Patch(lpBtnSetup, postfix: new HarmonyMethod(typeof(HUBEditDeckScreen),
                    nameof(PurchaseButtonSetup_Postfix)));
            else
                Log.Warn("HUBEditDeckScreen: LabeledPurchaseButton.Setup not found — Exchange all unowned will only appear after a rebuild");

            AddCardOverlayScreen.Install(harmony, router);
            CraftCardOverlayScreen.Install(harmony, router);
            DeckStatsOverlayScreen.Install(harmony, router);
            CraftAllConfirmOverlayScreen.Install(harmony, router);
            DeckValidityOverlayScreen.Install(harmony, router);

            Log.Info("HUBEditDeckScreen installed");
        }

        public HUBEditDeckScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            // A single-item navigator used only for tutorial focus; Tab is off so the player can't
            // leave the element the tutorial points at.
            _ftueFocusNav = new KeyboardNavigator(router.Speech) { AllowTab = false, GroupName = "Tutorial" };
        }

        private static void Activate_Postfix(HUBEditDeckController __instance)
        {
            if (_instance == null) return;
            // Assigned even when the screen is already active, so a newly activated controller
            // replaces the old one without a second router activation.
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(HUBEditDeckController __instance)
        {
            // Ignores deactivation of a controller other than the tracked one, so a stale instance
            // can't close the screen for the current one.
            if (_instance == null || _instance._controller != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        /// <summary>
        /// Resets the hold, rebuilds every navigator and list, reads the intro and focuses the
        /// library. A tutorial focus already set is recorded first.
        /// </summary>
        public void OnEnter()
        {
            SubscribeToFtue();
            // Also clears HUBEditDeckController.IsEditorDragging, which a hold left over from
            // earlier may have set.
            ClearHold();
            RebuildSections();
            if (FTUEHook.FtueIsRunning)
            {
                Log.Info($"DeckEditor OnEnter during FTUE: focus={(FTUEHook.FocusedElement != null ? FTUEHook.FocusedElement.gameObject.name : "none")}, cardId={FTUEHook.DeckEditorFtueCardId ?? "none"}, element={FTUEHook.DeckEditorFtueElement ?? "none"}, deckFtueActive={FTUEHook.DeckEditorFtueActive}");
                Selectable ft = FTUEHook.FocusedElement;
                if (ft != null && ft.isActiveAndEnabled)
                    _lastFtueTarget = FTUEHook.FocusedElement;
            }
            AnnounceIntro();
            // announce is true but interruptPrior is false, so the library announcement queues
            // after the intro instead of cutting it off.
            EnterSection(Section.Library, true, false);
        }

        /// <summary>
        /// Rebuilds sections and counts, then re-reads the current item. It returns without
        /// speaking while the tutorial runs, leaving speech to the tutorial guidance.
        /// </summary>
        public void OnResume()
        {
            ClearHold();
            RebuildSections();
            RefreshDeck();
            SyncLibCount();
            if (FTUEHook.FtueIsRunning) return;
            ReAnnounceCurrent(interrupt: true);
        }

        public void OnExit()
        {
            // Cancels silently so the drag flag isn't left set while another screen is current.
            if (_holding) CancelHold(announce: false);
        }

        public void RespeakAll()
        {
            if (_controller == null) return;
            AnnounceIntro();
            ReAnnounceCurrent(interrupt: false);
        }

        /// <summary>
        /// Example: in Deck with _deckIndex 2 and a 20-card working deck this gives
        /// "DeckEditor|Deck|2|20|&lt;category&gt;|hold=False". Top and Tabs give a position of -1,
        /// and a missing DataDeck gives a deck count of -1.
        /// </summary>
        public string StateSignature()
        {
            if (_controller == null) return "DeckEditor|dead";
            int deckCount = _controller.DataDeck?.WorkingDeck?.size ?? -1;
            int pos = _section == Section.Deck ? _deckIndex : _section == Section.Library ? _libIndex : -1;
            return $"DeckEditor|{_section}|{pos}|{deckCount}|{_lastCategory}|hold={_holding}";
        }

        /// <summary>
        /// Runs the lifecycle checks first, then category and tutorial tracking, and only then key
        /// handling. Each stage that takes input returns, so one key press is handled once.
        /// </summary>
        public void Tick()
        {
            // The controller is cleared by deactivation or by the backstop below; the screen then
            // removes itself from the router.
            if (_controller == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }
            // Backstop for a wedged lifecycle: if the main menu's current screen (or the controller's
            // own active state) says the editor is gone for three ticks in a row, self-deactivate.
            if (!DeckEditorIsCurrentScreen())
            {
                // Three consecutive failing ticks trigger deactivation; a single passing tick in
                // between starts the count again at zero.
                if (++_notCurrentTicks >= 3)
                {
                    Log.Info("DeckEditor: no longer the current HUB screen — self-deactivating (lifecycle desync)");
                    _active = false;
                    _router.Deactivate(this);
                    _controller = null;
                    _notCurrentTicks = 0;
                    return;
                }
            }
            else _notCurrentTicks = 0;
            // Input is ignored while the window is unfocused, but the lifecycle checks above still
            // run.
            if (!Application.isFocused) return;

            // Category toggles change the lists silently: re-read the deck and wait for the library.
            if (_categorySelector != null && _categorySelector.CurrentVal != _lastCategory)
            {
                _lastCategory = _categorySelector.CurrentVal;
                RefreshDeck();
                // A new category gives a new sorted deck list, so focus goes back to the first
                // card, or to -1 when the list is empty.
                _deckIndex = _deckCards.Length > 0 ? 0 : -1;
                _libIndex = -1;
                _libCount = 0;
                // The drawer reloads for the new category, so the library waits for
                // OnCollectionChanged to focus its first card.
                _libAwaitingLoad = true;
                if (_section == Section.Deck && _deckCards.Length > 0)
                    DeckFocus(0, announce: true);
            }

            // Tutorial guidance is not retargeted while a card is held.
            if (!_holding) UpdateFtueGuidance();

            // A guided non-card instruction takes over the keyboard.
            if (_ftueFocusActive)
            {
                _ftueFocusNav?.Tick();
                return;
            }

            // Sort / filter popup open: its toggles and buttons get their own navigator.
            if (TickSortMode()) return;

            // Shift+Tab steps backwards through the same order.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                CycleSection(back ? -1 : 1);
                return;
            }
            // Backspace counts as back only when no text field has focus. Otherwise it would close
            // the editor while the player edits text.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTextInputFocused()))
            {
                if (_holding) CancelHold(announce: true);
                else if (FtueCardStep) ReAnnounceFtueCardStep();
                else DoBack();
                return;
            }

            // Top and Tabs delegate entirely to their navigators; the two card sections share the
            // handler below.
            switch (_section)
            {
                case Section.Top: _topNav?.Tick(); break;
                case Section.Tabs: _tabsNav?.Tick(); break;
                case Section.Deck: TickCardGroup(Kind.Deck); break;
                case Section.Library: TickCardGroup(Kind.Library); break;
            }
        }

        // --- set-up -------------------------------------------------------------------------

        private void RebuildSections()
        {
            // Called on enter, resume and after each placement. It re-finds the category selector,
            // rebuilds both navigators, registers the collection callback and re-reads both lists,
            // and it does nothing without a controller.
            if (_controller == null) return;
            // Passing false excludes inactive objects, so a hidden selector isn't picked up.
            _categorySelector = _controller.GetComponentInChildren<GlobalCategorySelector>(false);
            if (_categorySelector != null) _lastCategory = _categorySelector.CurrentVal;
            // Localized group names, falling back to English when the key is missing.
            _libGroupName = Loc("deck_card_library", "Card Library");
            _deckGroupName = Loc("deck_deck", "Deck");

            var tabGroup = CategoryToggles();
            // A fresh navigator on every rebuild, so Tabs focus starts again from FocusFirst when
            // the section is next entered.
            _tabsNav = new KeyboardNavigator(_router.Speech) { AllowTab = false, RadioToggleMode = true, GroupName = "Category" };
            _tabsNav.SetItems(tabGroup, CategoryLabel);

            // The overlays are looked up once by private field name; a null result leaves that
            // popup without keyboard handling.
            if (_sortAnim == null) _sortAnim = ReflectAnim(_controller, "landscapeSortingOverlay");
            if (_filterAnim == null) _filterAnim = ReflectAnim(_controller, "landscapeFilterOverlay");
            RebuildTopNav(refocus: null);

            // Registered only once per drawer, because RebuildSections runs on every enter, resume
            // and placement and would otherwise stack the callbacks. A new controller's drawer is
            // registered too.
            if (_controller.CollectionDrawer != null && _controller.CollectionDrawer != _collectionCallbackDrawer)
            {
                _controller.CollectionDrawer.AddCollectionChangedCallback(OnCollectionChanged);
                _collectionCallbackDrawer = _controller.CollectionDrawer;
            }

            // Also clamps _deckIndex and _libIndex to the new lengths.
            RefreshDeck();
            SyncLibCount();
        }

        // Row toggles of the GlobalCategorySelector, reading order.
        private List<Selectable> CategoryToggles()
        {
            // Only active, enabled toggles are included, ordered by ReadingOrder (top row first,
            // then left to right).
            if (_categorySelector == null) return new List<Selectable>();
            return _categorySelector.GetComponentsInChildren<Toggle>(false)
                .Where(t => t.isActiveAndEnabled)
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
        }

        // Top row = every active button on the controller that is not a category toggle and not part
        // of a card stub, plus the exchange button when it is shown. Called again when the exchange
        // button finishes configuring so it joins the Tab cycle.
        private void RebuildTopNav(Selectable refocus = null)
        {
            // Rebuilds the top strip from scratch each time. Buttons under a CardStubParts belong
            // to card stubs and are left to the card lists.
            if (_controller == null) return;
            var toggleSet = new HashSet<Selectable>(CategoryToggles());
            var top = _controller.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled)
                .Where(b => b.GetComponentInParent<CardStubParts>() == null)
                .Where(b => !toggleSet.Contains(b))
                .Cast<Selectable>()
                .ToList();
            // Runs before the sort, so an added exchange button takes its place in reading order
            // like the other buttons.
            DiscoverExchangeButton(top);
            top.Sort((a, b) => ReadingOrder(a.transform).CompareTo(ReadingOrder(b.transform)));
            _topNav = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = "Deck options" };
            _topNav.SetItems(top, TopLabel);
            _topNav.ForceFlatVertical();
            Log.Info($"DeckEditor top: {top.Count} options [{string.Join(", ", top.Select(s => s.gameObject.name))}] exchange={(_exchangeButton != null ? "yes" : "no")}");
            // Refocus is silent; a button that is no longer in the list leaves the new navigator
            // unfocused.
            if (refocus != null)
            {
                int ti = top.IndexOf(refocus);
                if (ti >= 0) _topNav.FocusIndex(ti, false, false);
            }
        }

        /// <summary>
        /// Fires right after LabeledPurchaseButton.Setup, so the top navigator learns about the
        /// exchange button and its label. Only rebuilds while the editor is active, and keeps focus
        /// on the top strip item the player was on.
        /// </summary>
        private static void PurchaseButtonSetup_Postfix()
        {
            // Postfixes run for every LabeledPurchaseButton set up anywhere, so this returns
            // unless the editor is active with a live controller.
            var inst = _instance;
            if (inst == null || !inst._active || inst._controller == null) return;
            try
            {
                // Focus is kept only when the player is on the top strip; in other sections focus
                // stays where it is.
                inst.RebuildTopNav(refocus: inst._section == Section.Top ? inst._topNav?.Current : null);
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, since the exception would otherwise surface inside
                // the game's own Setup call.
                Log.Error("DeckEditor: exchange-button refresh threw: " + ex.Message);
            }
        }

        /// <summary>Finds the missing-cards ("Exchange all unowned") button through the
        /// CraftUnownedCardsButtonController's LabeledPurchaseButton, and adds it to the top buttons
        /// when its content is shown.</summary>
        private void DiscoverExchangeButton(List<Selectable> topButtons)
        {
            // Cleared first, so a button that is gone or hidden since the last rebuild drops out
            // of the top row and TopLabel.
            _exchangeButton = null;
            try
            {
                // Searches the whole scene, not only the controller's children, for the controller
                // that owns the button.
                var ctrl = UnityEngine.Object.FindFirstObjectByType<CraftUnownedCardsButtonController>();
                if (ctrl == null) return;
                var lpb = AccessTools.Field(typeof(CraftUnownedCardsButtonController), "purchaseButton")?.GetValue(ctrl)
                          as _Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton;
                if (lpb == null) return;
                var button = AccessTools.Field(typeof(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton), "button")?.GetValue(lpb) as UnityEngine.UI.Button;
                if (button == null) return;
                var content = AccessTools.Field(typeof(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton), "buttonContent")?.GetValue(lpb) as GameObject;
                // Uses the content object's visibility when it exists, otherwise the button's own.
                bool shown = content != null ? content.activeInHierarchy : button.gameObject.activeInHierarchy;
                if (!shown) return;
                _exchangeButton = button;
                _exchangeLabel = ExchangeLabelFrom(lpb);
                // The Contains check stops a duplicate when the button was already collected as a
                // child of the controller.
                if (!topButtons.Contains(button)) topButtons.Add(button);   // joins the Tab cycle
            }
            catch { /* optional UI only */ }
        }

        /// <summary>Reads the label and cost texts of the LabeledPurchaseButton (non-public fields).
        /// Falls back to the original wording if the label is missing or empty.</summary>
        private static string ExchangeLabelFrom(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton lpb)
        {
            // Example: label text "Exchange all unowned" and cost text "1200" return "Exchange all
            // unowned, 1200 Credits" when the currency key falls back; an empty cost returns the
            // label alone.
            string label = "Exchange all unowned";
            string cost = string.Empty;
            try
            {
                var labelTxt = AccessTools.Field(typeof(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton), "buttonLabel")?.GetValue(lpb) as TMPro.TMP_Text;
                var costTxt = AccessTools.Field(typeof(_Rainier.Scripts.UI.FrontEnd.LabeledPurchaseButton), "costLabel")?.GetValue(lpb) as TMPro.TMP_Text;
                if (labelTxt != null && !string.IsNullOrWhiteSpace(labelTxt.text)) label = labelTxt.text.Trim();
                if (costTxt != null && !string.IsNullOrWhiteSpace(costTxt.text)) cost = costTxt.text.Trim();
            }
            catch { }
            // The cost is a bare number, so name the currency after it.
            return string.IsNullOrEmpty(cost) ? label : label + ", " + cost + " " + Loc("currency_tc", "Credits");
        }

        /// <summary>
        /// Only the exchange button gets a custom label; every other item uses the navigator's
        /// default.
        /// </summary>
        private string TopLabel(Selectable s) =>
            _exchangeButton != null && ReferenceEquals(s, _exchangeButton)
                ? _exchangeLabel
                : KeyboardNavigator.DefaultLabel(s);

        // The library collection drawer told us its count changed.
        private void OnCollectionChanged(int count)
        {
            // The count is stored even while inactive, so SyncLibCount and SectionHasContent see
            // fresh values on return.
            _libCount = count;
            if (!_active || _controller == null) return;
            // Only a library entered while still loading reacts. Otherwise the count changes
            // silently and keeps the current focus.
            if (_section == Section.Library && _libAwaitingLoad)
            {
                _libAwaitingLoad = false;
                // Does not interrupt, so the earlier "loading" announcement finishes first.
                if (count > 0) LibFocus(0, announce: true, interrupt: false);
            }
        }

        // Whether a section is worth stopping on. A held card makes its destination list reachable
        // even when it is empty.
        private bool SectionHasContent(Section s)
        {
            // Top and Tabs need at least one item. Deck needs cards or a held library card, and
            // Library needs cards, a pending load or a held deck card.
            switch (s)
            {
                case Section.Top: return _topNav != null && _topNav.Count > 0;
                case Section.Tabs: return _tabsNav != null && _tabsNav.Count > 0;
                case Section.Deck: return _deckCards.Length > 0 || (_holding && _heldAction == CardDropAction.AddToDeck);
                case Section.Library: return _libCount > 0 || _libAwaitingLoad || (_holding && _heldAction == CardDropAction.AddToInventory);
                default: return false;
            }
        }

        // Tab: the four sections in order (only Deck and Library while holding a card or during a
        // tutorial card step); sections without content are skipped.
        private void CycleSection(int dir)
        {
            // While a card is held, or a tutorial card step runs, Tab moves only between the two
            // lists.
            Section[] order = _holding || FtueCardStep
                    ? new[] { Section.Deck, Section.Library }
                    : new[]
                    {
                        Section.Top, Section.Tabs, Section.Deck, Section.Library,
                    };
            // The current section can be outside the reduced order, for example Top when a
            // tutorial card step begins. Tab then goes to the first list that has content.
            int cur = Array.IndexOf(order, _section);
            if (cur < 0)
            {
                for (int start = 0; start < order.Length; start++)
                    if (SectionHasContent(order[start]))
                    { EnterSection(order[start], true, true); return; }
                return;
            }

            // Up to order.Length steps, so when only the current section has content, Tab lands
            // back on it and re-enters it.
            for (int step = 1; step <= order.Length; step++)
            {
                // The double modulo keeps the index non-negative. Example: four sections, cur 0
                // (Top), dir -1, step 1 gives ((0 - 1) % 4 + 4) % 4 = 3, which is Library.
                Section next = order[((cur + dir * step) % order.Length + order.Length) % order.Length];
                if (!SectionHasContent(next)) continue;
                EnterSection(next, true, true);
                return;
            }
        }

        // Enter a section; an empty one is replaced by the first section that has content
        // (Library, Deck, Tabs, Top). If nothing has content, _section stays where it was.
        private void EnterSection(Section s, bool announce, bool interruptPrior)
        {
            // The fallback order is Library, Deck, Tabs, Top, whatever the requested section and
            // whatever the Tab direction was.
            if (!SectionHasContent(s))
            {
                Section empty = s;
                if (SectionHasContent(Section.Library)) s = Section.Library;
                else if (SectionHasContent(Section.Deck)) s = Section.Deck;
                else if (SectionHasContent(Section.Tabs)) s = Section.Tabs;
                else if (SectionHasContent(Section.Top)) s = Section.Top;
                else return;   // every section empty: stay put
                Log.Info($"DeckEditor: section {empty} is empty (deck={_deckCards.Length} lib={_libCount} holding={_holding}) → entered {s}");
            }
            _section = s;
            // Leaving a card's detail lines, so the next Down starts from the first line.
            _lineIndex = -1;

            switch (s)
            {
                case Section.Top: _topNav?.FocusFirst(announce, interruptPrior); break;
                case Section.Tabs: _tabsNav?.FocusFirst(announce, interruptPrior); break;
                case Section.Deck:
                    if (_deckCards.Length == 0)
                    {
                        _deckIndex = -1;
                        // Reachable when the deck is empty but a held library card makes Deck
                        // count as content.
                        if (announce) Say(_deckGroupName + ", empty", interruptPrior);
                        return;
                    }
                    if (announce) Say(_deckGroupName, interruptPrior);
                    DeckFocus(0, announce, false);
                    break;
                case Section.Library:
                    // Refreshes the count first, since the drawer may have filled since the last
                    // check.
                    SyncLibCount();
                    if (_libCount > 0)
                    {
                        // Focuses directly, so a later OnCollectionChanged doesn't move focus back
                        // to the first card.
                        _libAwaitingLoad = false;
                        if (announce) Say(_libGroupName, interruptPrior);
                        LibFocus(0, announce, false);
                    }
                    else
                    {
                        // The library drawer fills a moment later; OnCollectionChanged settles it.
                        _libAwaitingLoad = true;
                        if (announce) Say(_libGroupName + ", loading", interruptPrior);
                    }
                    break;
            }
        }

        private void ReAnnounceCurrent(bool interrupt)
        {
            // A card section without a focused card re-enters the section instead.
            switch (_section)
            {
                case Section.Top: _topNav?.RefocusCurrent(true, true); break;
                case Section.Tabs: _tabsNav?.RefocusCurrent(true, true); break;
                case Section.Deck:
                    // A focused card is re-read; with no card focused, the section is entered
                    // again, which also handles a list that emptied.
                    if (_deckIndex >= 0) ReadCard(Kind.Deck, interrupt);
                    else EnterSection(Section.Deck, true, interrupt);
                    break;
                case Section.Library:
                    if (_libIndex >= 0) ReadCard(Kind.Library, interrupt);
                    else EnterSection(Section.Library, true, interrupt);
                    break;
            }
        }

        // --- card panels --------------------------------------------------------------------

        private void TickCardGroup(Kind kind)
        {
            // While the tutorial has locked onto its guided card, Left/Right only re-read it.
            bool locked = FTUEHook.FtueIsRunning && !string.IsNullOrEmpty(_ftueCardLock);

            // Example: the tutorial locked onto a card, so Right re-reads that card instead of
            // moving off it.
            if (Input.GetKeyDown(KeyCode.RightArrow)) { if (locked) ReadCard(kind, true); else MoveCard(kind, +1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { if (locked) ReadCard(kind, true); else MoveCard(kind, -1); return; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { ReadLine(+1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { ReadLine(-1); return; }
            if (Input.GetKeyDown(KeyCode.I)) { if (FtueCardStep) ReadCard(kind, true); else Inspect(kind); return; }
            // Enter either picks up from this list or tries to put the held card down in it.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (_holding) TryPlace(kind);
                else PickUp(kind);
            }
        }

        private void MoveCard(Kind kind, int dir)
        {
            // Moving to another card returns the detail reader to the summary.
            _lineIndex = -1;
            if (kind == Kind.Deck)
            {
                if (_deckCards.Length == 0) return;
                int next = _deckIndex + dir;
                if (next < 0 || next >= _deckCards.Length) return;   // at the edge: stay silent
                DeckFocus(next, announce: true);
            }
            else
            {
                // The count is re-read every move, because the drawer may have changed since the
                // last frame.
                int count = SyncLibCount();
                if (count == 0) return;
                int next = _libIndex + dir;
                if (next < 0 || next >= count) return;   // at the edge: stay silent
                // The drawer steps one card from the current card and index and returns the new
                // pair; Key is stored as the card and Value as the index.
                var step = dir > 0
                    ? _controller.CollectionDrawer.GetNextCard(_libCurrent, _libIndex)
                    : _controller.CollectionDrawer.GetPreviousCard(_libCurrent, _libIndex);
                _libCurrent = step.Key;
                _libIndex = step.Value;
                ReadCard(Kind.Library, true);
            }
        }

        /// <summary>
        /// An index out of range clears focus to -1 instead of throwing, which also covers an empty
        /// deck.
        /// </summary>
        private void DeckFocus(int index, bool announce, bool interrupt = true)
        {
            if (index < 0 || index >= _deckCards.Length) { _deckIndex = -1; return; }
            _deckIndex = index;
            _lineIndex = -1;
            if (announce) ReadCard(Kind.Deck, interrupt);
        }

        /// <summary>
        /// The drawer has no direct access by index, so the card is reached by stepping forward
        /// from the start.
        /// </summary>
        private void LibFocus(int index, bool announce, bool interrupt = true)
        {
            int count = SyncLibCount();
            if (count == 0) { _libIndex = -1; return; }
            // Walk the forward cursor from the first card, never past the end.
            var step = _controller.CollectionDrawer.GetNextCard(null, -1);
            _libCurrent = step.Key;
            _libIndex = step.Value;
            // Stops at count - 1. Example: index 3 with count 2 stops after one step, at index 1,
            // the last card.
            for (int i = 0; i < index && _libIndex < count - 1; i++)
            {
                step = _controller.CollectionDrawer.GetNextCard(_libCurrent, _libIndex);
                _libCurrent = step.Key;
                _libIndex = step.Value;
            }
            _lineIndex = -1;
            if (announce) ReadCard(Kind.Library, interrupt);
        }

        /// <summary>
        /// Sorts the working deck for the selected category. A throwing sort leaves an empty list
        /// rather than stale cards.
        /// </summary>
        private void RefreshDeck()
        {
            if (_controller?.DataDeck == null) { _deckCards = Array.Empty<ArchetypeDBCards>(); return; }
            // CardCategory.Deck is used when no selector was found.
            CardCategory cat = _categorySelector != null ? _categorySelector.CurrentVal : CardCategory.Deck;
            try { _deckCards = CardSortHelper.SortDeck(_controller.DataDeck, cat); }
            catch { _deckCards = Array.Empty<ArchetypeDBCards>(); }
            // Clamps after the deck shrinks. An empty list sets -1, which means nothing is
            // focused.
            if (_deckIndex >= _deckCards.Length) _deckIndex = _deckCards.Length - 1;
        }

        /// <summary>
        /// Example: _libIndex 5 with a new count of 3 clamps to 2, and a count of 0 clamps to -1.
        /// </summary>
        private int SyncLibCount()
        {
            _libCount = _controller?.CollectionDrawer != null ? _controller.CollectionDrawer.GetCurrentCollectionAmount() : 0;
            if (_libIndex >= _libCount) _libIndex = _libCount - 1;
            return _libCount;
        }

        // --- reading ------------------------------------------------------------------------

        private ArchetypeDBCards CurrentStack(Kind kind)
        {
            // Returns null when nothing valid is focused; every reader and PickUp treat null as
            // "do nothing".
            if (kind == Kind.Deck)
                return (_deckIndex >= 0 && _deckIndex < _deckCards.Length) ? _deckCards[_deckIndex] : null;
            // Also requires a non-zero count, so a cursor left from a list that has since emptied
            // is ignored.
            return _libIndex >= 0 && _libCount > 0 ? _libCurrent : null;
        }

        /// <summary>
        /// Speaks the summary with a one-based position: _deckIndex 0 of 12 cards is read as item 1
        /// of 12.
        /// </summary>
        private void ReadCard(Kind kind, bool interrupt)
        {
            if (!(CurrentStack(kind) is ArchetypeDBCards stack)) return;
            _lines.Clear();
            _lineIndex = -1;
            int pos = kind == Kind.Deck ? _deckIndex : _libIndex;
            int total = kind == Kind.Deck ? _deckCards.Length : _libCount;
            _router.Speech.Say(Announce.Item(CardLabel(stack), null, pos + 1, total), interrupt);
        }

        /// <summary>
        /// Example: 3 in the deck and 2 owned reads "Name, 3 in deck, 2 owned, you don't own
        /// enough". 0 owned reads "not owned" with no shortage note.
        /// </summary>
        private string CardLabel(ArchetypeDBCards stack)
        {
            var card = PreferredCard(stack);
            var db = card != null ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(card.CardID) : null;
            // Falls back to the stack's own localized name when no database row is found.
            string name = db != null ? CardText.NameWithType(db) : stack.LocalizedCardName();
            int inDeck = stack.TotalDeckQuantity();
            int owned = SafeOwned(stack);
            var parts = new List<string> { name };
            if (inDeck > 0) parts.Add($"{inDeck} in deck");
            if (owned <= 0) parts.Add("not owned");
            else
            {
                parts.Add($"{owned} owned");
                if (inDeck > owned) parts.Add("you don't own enough");
                else if (HasUnownedVersionInDeck(stack)) parts.Add("you don't own enough of one version");
            }
            return string.Join(", ", parts);
        }

        // Owned count that never throws into the per-frame key handler.
        private static int SafeOwned(ArchetypeDBCards stack)
        {
            // Errors become 0 owned, which is spoken as "not owned".
            try { return stack.TotalOwnedQuantity(); } catch { return 0; }
        }

        // True when some version of this card is needed in the deck but short in the collection.
        private static bool HasUnownedVersionInDeck(ArchetypeDBCards stack)
        {
            // Example: a stack needing 2 of one version but owning 1 returns true even when the
            // total owned covers the total in the deck.
            try
            {
                foreach (var c in stack.Cards)
                {
                    if (c == null) continue;
                    int need = stack.TotalDeckQuantityForSpecificCard(c.CardID);
                    if (need > 0 && stack.TotalOwnedQuantityForSpecificCard(c.CardID) < need) return true;
                }
            }
            catch { }
            return false;
        }

        private static ICardDataRow PreferredCard(ArchetypeDBCards stack)
        {
            try { return stack.GetPreferredDisplayCard(); } catch { return null; }
        }

        /// <summary>
        /// Down walks the detail lines forward; Up walks back to the summary. Neither wraps.
        /// </summary>
        private void ReadLine(int dir)
        {
            if (!(CurrentStack(_section == Section.Deck ? Kind.Deck : Kind.Library) is ArchetypeDBCards stack)) return;
            // Filled once per focused card, on the first Up or Down; a card without a database row
            // has no lines, so only the summary is reachable.
            if (_lines.Count == 0)
            {
                var card = PreferredCard(stack);
                var db = card != null ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(card.CardID) : null;
                if (db != null) _lines.AddRange(CardText.DetailLines(db));
            }
            int next = _lineIndex + dir;
            // Up while on the summary does nothing.
            if (next < -1) return;
            // Returning from the first line to -1 re-reads the summary, without the position.
            if (next == -1) { _lineIndex = -1; _router.Speech.Say(CardLabel(stack), true); return; }
            if (next >= _lines.Count) return;
            _lineIndex = next;
            _router.Speech.Say(_lines[_lineIndex], true);
        }

        // --- drag-and-drop as keyboard pickup/put-down ---------------------------------------

        private void PickUp(Kind kind)
        {
            // Picks up the focused card as a pending move, where the action is fixed by the list
            // the card came from.
            if (!(CurrentStack(kind) is ArchetypeDBCards stack)) return;
            // A card from the deck can only go back to the collection, and a library card only
            // into the deck.
            var action = kind == Kind.Deck ? CardDropAction.AddToInventory : CardDropAction.AddToDeck;
            // When the tutorial expects the opposite move, the pickup is refused and the
            // instruction repeated.
            if (FtueCardStep && FtueExpectedAction() is { } expect && action != expect)
            {
                ReAnnounceFtueCardStep();
                return;
            }

            // Deck cards pick up the copy the deck panel displays; library cards the preferred
            // display card of the stack.
            ICardDataRow row = kind == Kind.Deck
                ? TryGet<ICardDataRow>(() => stack.GetPreferredDisplayCardForDeck()) ?? PreferredCard(stack)
                : PreferredCard(stack);
            // Either getter can throw; TryGet and PreferredCard turn that into null, and the
            // pickup ends here with a spoken reason.
            if (row == null) { Say("Can't pick up " + stack.LocalizedCardName(), true); return; }

            _heldCard = row;
            _heldAction = action;
            _heldFrom = _section;
            _heldName = stack.LocalizedCardName();
            _holding = true;
            // Mirror the real drag, which sets this while a card is moving.
            HUBEditDeckController.IsEditorDragging = true;
            // During a tutorial card step the player is told where to put the card next.
            if (FtueCardStep)
                Say($"Holding {_heldName}. Now place it {(_heldAction == CardDropAction.AddToDeck ? "in your deck" : "in your collection")}.", true);
            else
                Say($"Holding {_heldName}", true);
        }

        /// <summary>
        /// Puts the held card down when Enter is pressed on the list that matches the held action;
        /// Enter on the source list cancels.
        /// </summary>
        private void TryPlace(Kind destination)
        {
            bool toDeck = _heldAction == CardDropAction.AddToDeck && destination == Kind.Deck;
            bool toLibrary = _heldAction == CardDropAction.AddToInventory && destination == Kind.Library;
            if (!toDeck && !toLibrary)
            {
                // Enter on the source panel cancels; anywhere else says how to finish.
                if (destination == ToKind(_heldFrom)) { CancelHold(announce: true); return; }
                string to = _heldAction == CardDropAction.AddToDeck ? "the deck" : "the collection";
                Say($"Tab to {to} to place {_heldName}.", true);
                return;
            }

            // Copied before ClearHold wipes the fields, since the messages and the return section
            // are used after it.
            var card = _heldCard;
            string placedName = _heldName;
            var action = _heldAction;
            var returnTo = _heldFrom;
            bool ftue = FTUEHook.FtueIsRunning;
            if (card == null) { CancelHold(announce: true); return; }
            // Adding is checked against the controller; during the tutorial the drop still runs so
            // the step can complete. Removing is never gated.
            bool deckOk = action != CardDropAction.AddToDeck
                          || _controller.CanAddCard(card, DeckEditorGameMode.CurrentGameMode);
            // Outside the tutorial a refused add returns focus to the source section and keeps the
            // deck unchanged.
            if (!deckOk && !ftue)
            {
                ClearHold();
                // Set before ReAnnounceCurrent, so the source list is re-read and not the
                // destination.
                _section = returnTo;
                Say($"Can't add {placedName} right now{FullDeckHint()}", true);
                ReAnnounceCurrent(interrupt: false);
                return;
            }

            if (action == CardDropAction.AddToDeck)
            {
                // In the tutorial a refused add skips AddCard but still fires the tutorial drop
                // below.
                if (deckOk) _controller.AddCard(card, true);
            }
            else _controller.RemoveCard(card);

            // The tutorial waits for its armed drop target; fire it so the step advances.
            if (ftue) CompleteFtueDrop();

            // The hold is cleared before the rebuild, and the rebuild refreshes _deckCards before
            // NewCountMessage searches it.
            ClearHold();
            RebuildSections();
            // Focus goes back to the list the card came from, at the index clamped by the rebuild.
            _section = returnTo;
            if (!deckOk)
            {
                Say($"Couldn't add {placedName}{FullDeckHint()}", true);
            }
            else
            {
                string verb = action == CardDropAction.AddToDeck ? "Added" : "Removed";
                Say($"{verb} {placedName}{NewCountMessage(placedName)}", true);
            }
            // Does not interrupt, so the "Added" or "Removed" message is heard first.
            ReAnnounceCurrent(interrupt: false);
        }

        // Only give the size limit as the reason when the deck is actually full.
        private string FullDeckHint()
        {
            // Returns ", the deck is full" only when the working deck size has reached the game
            // mode's limit; any failure returns an empty string.
            try
            {
                var deck = _controller?.DataDeck?.WorkingDeck;
                int max = ManagerSingleton<DeckValidationManager>.instance.GetDeckSizeForGameMode(DeckEditorGameMode.CurrentGameMode);
                if (deck != null && deck.size >= max) return ", the deck is full";
            }
            catch { }
            return string.Empty;
        }

        // Completes the active tutorial drop step: fires the drop the tutorial armed, clears it and
        // restores the target's original parent. Best-effort.
        private void CompleteFtueDrop()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so a hidden target is still
                // found.
                foreach (var t in Resources.FindObjectsOfTypeAll<DeckEditorCardDropTarget>())
                {
                    object flag = HasFtueDropField?.GetValue(t);
                    // Only a target whose flag is a true bool counts; a missing field gives null
                    // and is skipped.
                    if (!(flag is bool armed) || !armed) continue;

                    (FtueDropField?.GetValue(t) as UnityEngine.Events.UnityAction)?.Invoke();
                    // Disarmed and cleared after invoking, so it can't fire a second time.
                    HasFtueDropField?.SetValue(t, false);
                    FtueDropField?.SetValue(t, null);
                    if (OrigParentField?.GetValue(t) is Transform orig && orig != null)
                        t.transform.SetParent(orig);
                    Log.Info("DeckEditor: fired FTUE drop advance");
                    // Only the first armed target found is fired.
                    return;
                }
                Log.Info("DeckEditor: place during FTUE but no armed drop target found");
            }
            catch (Exception e)
            {
                Log.Warn("DeckEditor CompleteFtueDrop failed: " + e.Message);
            }
        }

        // ", 2 in deck" after the move, looked up by the card's name in the refreshed deck list.
        private string NewCountMessage(string name)
        {
            // Matches the first stack with the same localized name. Example: after adding a third
            // copy the message is ", 3 in deck", and when no stack matches it is ", 0 in deck".
            var stacks = _deckCards;
            foreach (var st in stacks)
                if (string.CompareOrdinal(st.LocalizedCardName(), name) == 0)
                    return $", {st.TotalDeckQuantity()} in deck";
            return ", 0 in deck";
        }

        private void CancelHold(bool announce)
        {
            var name = _heldName;
            ClearHold();
            if (announce) Say("Cancelled holding " + name, true);
        }

        /// <summary>
        /// Resets the held card and the drag flag; _heldAction and _heldFrom keep stale values that
        /// are only read while _holding is true.
        /// </summary>
        private void ClearHold()
        {
            _holding = false;
            _heldCard = null;
            _heldName = string.Empty;
            HUBEditDeckController.IsEditorDragging = false;
        }

        /// <summary>
        /// Top and Tabs map to Library. Holds only start from the card lists, so _heldFrom is Deck
        /// or Library here.
        /// </summary>
        private static Kind ToKind(Section s) => s == Section.Deck ? Kind.Deck : Kind.Library;

        // --- tutorial ------------------------------------------------------------------------

        private static bool FtueCardStep =>
            FTUEHook.FtueIsRunning && !string.IsNullOrEmpty(FTUEHook.DeckEditorFtueCardId);

        // Re-announce the tutorial's card instruction (Esc inside a card list).
        private void ReAnnounceFtueCardStep()
        {
            // With a locked card, the card is spoken as "this card"; otherwise the card is named
            // from the database, then by raw id, then generically.
            string verb = FtueVerb(FTUEHook.DeckEditorFtueElement ?? string.Empty);
            if (!string.IsNullOrEmpty(_ftueCardLock))
            {
                Say("Tutorial: " + verb + " this card", true);
            }
            else
            {
                string single = FTUEHook.DeckEditorFtueCardId;
                var guided = !string.IsNullOrEmpty(single)
                    ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(single)
                    : null;
                string name = guided != null ? guided.LocalizedCardName : single ?? "the highlighted card";
                Say("Tutorial: " + verb + " " + name, true);
            }
            ReAnnounceCurrent(interrupt: false);
        }

        // Follows the tutorial's current target: a card is jumped to once per change, a non-card
        // element gets the keyboard to itself.
        private void UpdateFtueGuidance()
        {
            // Outside the tutorial every lock and tutorial focus is cleared, so normal keys come
            // back at once.
            if (!FTUEHook.FtueIsRunning)
            {
                _lastFtueCardId = string.Empty;
                _ftueCardLock = string.Empty;
                ClearFtueFocus();
                return;
            }

            // A card instruction overrides a non-card focus; the id is compared against the last
            // one so the jump happens once per change.
            string cardId = FTUEHook.DeckEditorFtueCardId;
            if (!string.IsNullOrEmpty(cardId))
            {
                ClearFtueFocus();
                if (cardId == _lastFtueCardId) return;
                _lastFtueCardId = cardId;

                var row = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId);
                string name = row != null ? row.LocalizedCardName : cardId;
                string element = FTUEHook.DeckEditorFtueElement ?? string.Empty;
                string verb = FtueVerb(element);

                bool jumped = JumpToCard(cardId);
                // The lock is set only when the jump succeeded, so Left and Right still move when
                // the card couldn't be found.
                _ftueCardLock = jumped ? cardId : string.Empty;
                Log.Info($"DeckEditor FTUE target: element={element} card={cardId} ({name}) jumped={jumped} -> {(jumped ? "locked" : "NOT locked")}");
                // Not interrupting lets the section name and card summary from the jump finish
                // first.
                Say(jumped ? "Tutorial: " + verb + " this card" : "Tutorial: " + verb + " " + name, false);
                return;
            }

            // No guided card, so the lock is dropped and Left and Right move freely again.
            _lastFtueCardId = string.Empty;
            _ftueCardLock = string.Empty;

            // Non-card instruction: focus that one element and announce it.
            var focus = FTUEHook.FocusedElement;
            // A missing or disabled element releases the keyboard to the normal sections.
            if (focus == null || !focus.isActiveAndEnabled) { ClearFtueFocus(); return; }
            if (focus == _ftueFocusShown) return;   // already showing it
            _ftueFocusShown = focus;
            _ftueFocusActive = true;
            string el = FTUEHook.DeckEditorFtueElement ?? string.Empty;
            // Radio mode is enabled only when the guided element is a Toggle.
            _ftueFocusNav.RadioToggleMode = focus is Toggle;
            _ftueFocusNav.SetItems(new List<Selectable> { focus }, null);
            Log.Info($"DeckEditor FTUE focus (non-card): element={el} name={focus.gameObject.name}");
            Say(FtueFocusInstruction(el, focus), true);
            // Focused silently, because the instruction just spoken already names the element.
            _ftueFocusNav.FocusFirst(false, false);
        }

        private void ClearFtueFocus()
        {
            _ftueFocusActive = false;
            _ftueFocusShown = null;
        }

        // Instruction text per tutorial element.
        private static string FtueFocusInstruction(string element, Selectable focus)
        {
            // Known tutorial element ids get fixed wording; anything else names the element by its
            // default label.
            switch (element)
            {
                case "PokemonTab": return "Tutorial: select the Pokémon category";
                case "TrainerTab": return "Tutorial: select the Trainer category";
                case "EnergyTab": return "Tutorial: select the Energy category";
                case "DeckCountTab": return "Tutorial: open the deck count";
                case "Home": return "Tutorial: go to Home";
                case "Back": return "Tutorial: go back";
                default: return "Tutorial: use " + KeyboardNavigator.DefaultLabel(focus);
            }
        }

        /// <summary>
        /// Maps the tutorial element id to the verb spoken in instructions; unknown ids give
        /// "select".
        /// </summary>
        private static string FtueVerb(string element) => element switch
        {
            "LibraryCard" or "AddCard" => "add",
            "DeckCard" or "RemoveCard" => "remove",
            "OpenableLibraryCard" => "open",
            _ => "select",
        };

        // The move the tutorial expects: add from the library, remove from the deck.
        private static CardDropAction? FtueExpectedAction() => FTUEHook.DeckEditorFtueElement switch
        {
            "LibraryCard" or "AddCard" or "OpenableLibraryCard" => CardDropAction.AddToDeck,
            "DeckCard" or "RemoveCard" => CardDropAction.AddToInventory,
            _ => null,
        };

        // Focus the guided card in the list the tutorial expects it to come from; without an
        // expected move, try the deck first and then the library.
        private bool JumpToCard(string cardId)
        {
            // Returns false when the id has no database row, which leaves the card unlocked.
            var row = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId);
            if (row == null) return false;
            switch (FtueExpectedAction())
            {
                case CardDropAction.AddToDeck: return TryJumpLibrary(row);
                case CardDropAction.AddToInventory: return TryJumpDeck(row);
                // Short-circuits, so the library is tried only when the card isn't in the current
                // deck list.
                default: return TryJumpDeck(row) || TryJumpLibrary(row);
            }
        }

        /// <summary>
        /// Sets _section directly rather than through EnterSection, so the focused card is not
        /// replaced by the section's first card.
        /// </summary>
        private bool TryJumpDeck(ICardDataRow row)
        {
            // Scans only the deck list of the current category, so a card under another category
            // isn't found.
            for (int i = 0; i < _deckCards.Length; i++)
            {
                bool has;
                try { has = _deckCards[i].HasCard(row); }
                catch { has = false; }
                if (!has) continue;
                _section = Section.Deck;
                Say(_deckGroupName, false);
                DeckFocus(i, true, false);
                return true;
            }
            return false;
        }

        private bool TryJumpLibrary(ICardDataRow row)
        {
            if (_controller?.CollectionDrawer == null) return false;
            // Looked up by archetype id, then checked against the count, because the drawer may
            // still be loading.
            int index = _controller.CollectionDrawer.GetCardIndex(row.ArchetypeID);
            if (index < 0) return false;
            SyncLibCount();
            if (index >= _libCount) return false;
            _section = Section.Library;
            Say(_libGroupName, false);
            // LibFocus steps forward from the first card to reach this index.
            LibFocus(index, true, false);
            return true;
        }

        // --- card inspection -----------------------------------------------------------------

        private void Inspect(Kind kind)
        {
            // Blocked while holding, because the popup would open over a pending move.
            if (_holding) { Say("Place or cancel the held card first.", true); return; }
            if (!(CurrentStack(kind) is ArchetypeDBCards stack)) return;
            var row = PreferredCard(stack);
            if (row == null) return;

            if (kind == Kind.Deck)
            {
                // The deck panel's card button opens the inspection popup.
                var stub = _controller.DeckPanel.GetCardButton(row.CardID);
                // Invokes the stub's click handlers as a tap would; without a stub the player is
                // told.
                if (stub != null && stub.CardButton != null) stub.CardButton.onClick.Invoke();
                else Say("Can't open card details", true);
            }
            else
            {
                // The library scrolls to the card first, then its own button opens the popup.
                _controller.CollectionDrawer.ScrollToCard(row.CardID, stub =>
                {
                    // Runs after the drawer finishes scrolling, which may be a later frame, and
                    // checks again for a stub.
                    if (stub != null && stub.CardButton != null) stub.CardButton.onClick.Invoke();
                    else Say("Can't open card details", true);
                });
            }
        }

        // --- announcements ---------------------------------------------------------------------

        private void AnnounceIntro()
        {
            // Speaks the deck name, its size against the game mode's limit and quick validity;
            // each lookup failure keeps its default.
            var deck = _controller?.DataDeck?.WorkingDeck;
            if (deck == null) { Say(Name, true); return; }
            // Fallback used only when the limit lookup throws.
            int max = 60;
            try { max = ManagerSingleton<DeckValidationManager>.instance.GetDeckSizeForGameMode(DeckEditorGameMode.CurrentGameMode); }
            catch { }
            bool ok = false;
            // Any exception here reads as "invalid".
            try { ok = _controller.DataDeck.IsValidQuick(DeckEditorGameMode.CurrentGameMode); }
            catch { }
            // An empty deck name is spoken as "deck".
            string name = string.IsNullOrEmpty(deck.deckName) ? "deck" : deck.deckName;
            Say($"Deck editor. {name}. {deck.size} of {max} cards, {(ok ? "valid" : "invalid")}.", true);
            _router.SetCurrentTitle(this, Name);
        }

        private void DoBack()
        {
            if (_controller == null) return;
            try
            {
                // HideScreen is not public, so it is called by reflection.
                var hide = AccessTools.Method(typeof(HUBEditDeckController), "HideScreen");
                if (hide == null) { Log.Warn("DeckEditor: HideScreen not found"); return; }

                // Ask the controller whether we may leave; it gets the hide action to run later.
                Action hideRun = () => hide.Invoke(_controller, null);
                // The controller is asked through its HUBGroupController base; when it says yes,
                // the editor hides right away.
                if (((HUBGroupController)_controller).CanExit(hideRun)) hideRun();
            }
            catch (Exception ex)
            {
                Log.Warn("DeckEditor back failed: " + ex.Message);
            }
        }

        // --- speech --------------------------------------------------------------------------

        private void Say(string text, bool interrupt) => _router.Speech.Say(text, interrupt);

        // The editor is current unless the main menu names another screen or the controller's
        // object is inactive.
        private bool DeckEditorIsCurrentScreen()
        {
            // Both checks swallow exceptions; if both fail, the editor counts as current, so
            // errors never trigger the backstop.
            if (_controller == null) return false;
            try
            {
                // Fails only when the main menu names a different current screen; a missing
                // navigation object is not counted.
                MainMenuNavigation nav = ManagerSingleton<RainierManager>.instance?._mainMenuController?.navigation;
                if (nav != null && nav.currentScreen != null && !ReferenceEquals(nav.currentScreen, _controller))
                    return false;
            }
            catch { }
            try
            {
                // An inactive controller object also counts as no longer current.
                if (!_controller.gameObject.activeInHierarchy) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns the localized text for id, or fallback when the text is blank, contains
        /// "(Missing)" or the lookup throws.
        /// </summary>
        private static string Loc(string id, string fallback)
        {
            try
            {
                string text = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
                if (!string.IsNullOrWhiteSpace(text) && !text.Contains("(Missing)")) return text;
            }
            catch { }
            return fallback;
        }

        private void SubscribeToFtue()
        {
            if (_subscribedToFtue) return;
            FTUEHook.FocusedElementChanged += OnFtueFocusChanged;
            _subscribedToFtue = true;
        }

        /// <summary>
        /// Ignored unless the editor is active with a controller.
        /// </summary>
        private void OnFtueFocusChanged()
        {
            if (!_active || _controller == null) return;
            _lastFtueTarget = FTUEHook.FocusedElement;
        }

        private static bool IsTextInputFocused()
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            // Covers both uGUI and TextMeshPro input fields.
            return go.GetComponent<InputField>() != null || go.GetComponent<TMP_InputField>() != null;
        }

        /// <summary>
        /// Turns any exception from f into null; used where a getter can throw during the per-frame
        /// key handling.
        /// </summary>
        private static T TryGet<T>(Func<T> f) where T : class
        {
            try { return f(); } catch { return null; }
        }

        /// <summary>
        /// Higher objects sort first, then left to right. Example: (100, 500) gives -4999900 and
        /// (50, 400) gives -3999950, so the higher item comes first.
        /// </summary>
        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            return -p.y * 10000f + p.x;
        }

        /// <summary>
        /// Example: named tab "Pokémon" with visible text "12" that is on reads "Pokémon, 12 cards,
        /// selected". Without a name, the visible text or object name is used and no "cards" part
        /// is added.
        /// </summary>
        private string CategoryLabel(Selectable s)
        {
            string name = CategoryName(s);
            TMP_Text txt = s.GetComponentInChildren<TMP_Text>(false);
            string visible = txt != null && !string.IsNullOrWhiteSpace(txt.text) ? txt.text.Trim() : null;
            // Anything that is not a toggle is always read as not selected.
            string state = s is Toggle tg && tg.isOn ? "selected" : "not selected";
            var parts = new List<string> { string.IsNullOrWhiteSpace(name) ? (visible ?? s.gameObject.name) : name };
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(visible)) parts.Add(visible + " cards");
            parts.Add(state);
            return string.Join(", ", parts);
        }

        private string CategoryName(Selectable s)
        {
            try
            {
                if (_categorySelector == null) return null;
                foreach (var tab in _categorySelector.AllTabs)
                {
                    // Matches the tab whose toggle component is this exact selectable.
                    if (tab?.Toggle != null && ReferenceEquals(tab.Toggle.MyToggle, s))
                        return LocName(tab.FilterName);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Unlike Loc it has no try block; its only caller wraps it in one.
        /// </summary>
        private static string LocName(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string text = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
            return string.IsNullOrWhiteSpace(text) || text.Contains("(Missing)") ? null : text.Trim();
        }

        // --- sort / filter popups --------------------------------------------------------------

        private bool TickSortMode()
        {
            // Returns true while a popup is open, so Tick handles no other keys that frame.
            AnimatedSetActive popup = ActiveSortPopup();
            if (popup == null)
            {
                // The popup closed: leave popup mode once and re-read where the player was.
                if (_sortMode) { _sortMode = false; _sortPopup = null; ReAnnounceCurrent(interrupt: true); }
                return false;
            }
            // Entered on first sight, or rebuilt when the other popup replaced this one.
            if (!_sortMode || !ReferenceEquals(_sortPopup, popup)) EnterSortMode(popup);
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTextInputFocused()))
            {
                // Escape hides the popup; the next tick sees it gone and leaves popup mode.
                try { popup.Hide(); } catch { }
                return true;
            }
            _sortNav?.Tick();
            return true;
        }

        private AnimatedSetActive ActiveSortPopup()
        {
            // When both are open, sort wins.
            if (_sortAnim != null && _sortAnim.gameObject.activeInHierarchy) return _sortAnim;
            if (_filterAnim != null && _filterAnim.gameObject.activeInHierarchy) return _filterAnim;
            return null;
        }

        private void EnterSortMode(AnimatedSetActive popup)
        {
            _sortMode = true;
            _sortPopup = popup;
            _sortNav ??= new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = "Sort" };
            // Only visible, interactable toggles and buttons are collected, in reading order.
            var items = popup.GetComponentsInChildren<Selectable>(false)
                .Where(s => (s is Toggle || s is Button) && s.isActiveAndEnabled && s.IsInteractable())
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            _sortNav.SetItems(items, null);
            // The popup is named before focusing its first item, which does not interrupt it.
            Say(ReferenceEquals(popup, _filterAnim) ? "Filter" : "Sort by", true);
            _sortNav.FocusFirst(true, false);
        }

        private static AnimatedSetActive ReflectAnim(object instance, string name)
        {
            if (instance == null) return null;
            // Reads a non-public field by name; a missing field or any error gives null.
            try { return AccessTools.Field(instance.GetType(), name)?.GetValue(instance) as AnimatedSetActive; }
            catch { return null; }
        }
    }
}
