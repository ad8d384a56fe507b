/*
 * Drives keyboard navigation of the deck editor by reading Unity key presses and routing them to
 * one of four sections: action buttons, category filter toggles, the deck list and the collection
 * list. Harmony postfixes capture the live HUBEditDeckController and push or remove this object on
 * the ScreenManager. Reset does the main work: it checks the screen is still shown and follows
 * category changes. It then gives tutorial steps and open popups first claim on input before
 * handling Tab, Escape and card keys. Deck cards are a sorted snapshot array indexed by
 * _deckIndex, while collection cards are walked one neighbour at a time through the collection
 * drawer. Enter picks a card up into held-card state, which DropCard later reads to add or remove
 * the card through the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using _Rainier.Scripts.UI.FrontEnd;
using Accessibility;
using Accessibility.MessageReader;
using CardDatabase.DataAccess;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.Rainier;
using TPCI.Rainier.Features.DeckEditor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CardDropAction = TPCI.Rainier.Features.DeckEditor.CardEditorDrag.CardDropAction;

namespace Accessibility2
{
    /// <summary>
    /// Keyboard and speech layer for the deck editor: Tab cycles between the action buttons, the
    /// category filters, the deck list and the collection; arrows walk cards and their detail lines;
    /// Enter picks a card up and drops it on the other list.
    /// </summary>
    internal sealed class DeckEditorSpeechController : INamedTarget
    {
        /// <summary>
        /// Set by the constructor; the static postfixes reach the live object through it, and a
        /// second construction replaces it.
        /// </summary>
        private static DeckEditorSpeechController s_instance;

        private readonly ScreenManager _screenManager;
        /// <summary>
        /// Editor controller handed in by the postfix; null while no editor is tracked, and most
        /// methods return early in that case.
        /// </summary>
        private HUBEditDeckController _controller;
        /// <summary>
        /// True between Push and Remove on the screen manager, so repeated activations push only
        /// once.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// Counts consecutive Reset calls in which IsScreenActive is false; reaching 3 unregisters
        /// this object.
        /// </summary>
        private int _inactiveFrames;
        private GridNavigator _actionsNavigator;
        private GridNavigator _filtersNavigator;
        private GlobalCategorySelector _categorySelector;
        private Button _craftButton;
        /// <summary>
        /// Collection cards are not kept in an array, so this card and _collectionIndex together
        /// form the cursor the drawer is asked to step from.
        /// </summary>
        private ArchetypeDBCards _currentCollectionCard;
        private int _collectionCount;
        /// <summary>
        /// Set when the collection list has no cards yet, so OnCollectionChanged or a later
        /// EnterSection selects the first card once the drawer reports some.
        /// </summary>
        private bool _collectionPending;
        /// <summary>
        /// Keeps the collection-changed callback to a single registration for this object.
        /// </summary>
        private bool _collectionCallbackRegistered;
        /// <summary>
        /// True from PickUpCard until DropCard, CancelHold or ClearHeldCard; while set, Tab only
        /// cycles between the two card lists.
        /// </summary>
        private bool _isDragging;
        private ICardDataRow _heldCard;
        /// <summary>
        /// Add when held from the collection, Remove when held from the deck; DropCard compares it
        /// with the target list.
        /// </summary>
        private CardDropAction _heldDropAction;
        /// <summary>
        /// Section the card was picked up from; DropCard returns here after a drop and uses it to
        /// detect a drop back onto the same list.
        /// </summary>
        private Section _heldFromSection;
        private bool _focusHandlerRegistered;
        private Selectable _lastFocusedElement;
        private GridNavigator _ftueNavigator;
        /// <summary>
        /// While true, Reset gives all input to _ftueNavigator and skips every other handler.
        /// </summary>
        private bool _ftueNavigating;
        private Selectable _ftueElement;
        private AnimatedSetActive _primaryPopup;
        private AnimatedSetActive _secondaryPopup;
        private GridNavigator _popupNavigator;
        private AnimatedSetActive _activePopup;
        /// <summary>
        /// Tracks whether a popup was open on the previous Reset, so its closing can be detected
        /// and the current item re-announced.
        /// </summary>
        private bool _popupOpen;

        private Section _section = Section.CollectionCards;
        /// <summary>
        /// Starts as -1; RefreshControls overwrites it when a category selector exists, and Reset
        /// compares it with the selector to notice filter changes.
        /// </summary>
        private CardCategory _category = (CardCategory)(-1);
        private string _craftButtonLabel = StringTable.kj();
        private string _collectionLabel = StringTable.kK();
        private string _deckLabel = StringTable.kk();
        /// <summary>
        /// Sorted snapshot of deck archetypes for the current category, rebuilt by
        /// RefreshDeckCards; _deckIndex indexes into it and -1 means no card selected.
        /// </summary>
        private ArchetypeDBCards[] _deckCards = Array.Empty<ArchetypeDBCards>();
        private int _deckIndex = -1;
        private int _collectionIndex = -1;
        /// <summary>
        /// Detail lines of the current card, cleared by AnnounceCard and filled on first use by
        /// StepDetails; _detailIndex -1 means the summary line is current.
        /// </summary>
        private readonly List<string> _detailLines = new List<string>();
        private int _detailIndex = -1;
        private string _heldCardName = string.Empty;
        /// <summary>
        /// Last tutorial card id already handled, so UpdateFtue reacts once per new card id.
        /// </summary>
        private string _lastFtueCardId = string.Empty;
        /// <summary>
        /// Holds the tutorial card id only when FocusFtueCard found it; while non-empty, left and
        /// right arrows repeat the card instead of moving.
        /// </summary>
        private string _ftueTargetCardId = string.Empty;

        public static DeckEditorSpeechController Instance
        {
            get { return s_instance; }
        }

        public string Name
        {
            get { return StringTable.kJ(); }
        }

        /// <summary>
        /// Registers itself as the static instance and builds a tab-less navigator that UpdateFtue
        /// later fills with a single tutorial element.
        /// </summary>
        public DeckEditorSpeechController(ScreenManager screenManager)
        {
            _screenManager = screenManager;
            s_instance = this;
            _ftueNavigator = new GridNavigator(_screenManager.Speech) { AllowTab = false, GroupName = StringTable.cJ() };
        }

        /// <summary>
        /// The instance is created before patching so the postfixes find s_instance on their first
        /// call.
        /// </summary>
        public static void ApplyPatches(Harmony harmony, ScreenManager screenManager)
        {
            new DeckEditorSpeechController(screenManager);

            MethodInfo activate = AccessTools.Method(typeof(HUBEditDeckController), StringTable.dh());
            // Without this method nothing else is patched, including the helper classes further
            // down, and the error is logged.
            if (activate == null)
            {
                FileLogger.LogError(StringTable.kL());
                return;
            }
            // Postfix on the controller method looked up above, pointing at a method of this class
            // found by name.
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckEditorSpeechController), StringTable.IA())));

            MethodInfo deactivate = AccessTools.Method(typeof(HUBEditDeckController), StringTable.Jy());
            // The second and third patches are optional; a missing target only skips that patch,
            // with a warning for the purchase button.
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckEditorSpeechController), StringTable.Dq())));
            }

            MethodInfo purchaseSetup = AccessTools.Method(typeof(LabeledPurchaseButton), StringTable.Do());
            if (purchaseSetup != null)
            {
                harmony.Patch(purchaseSetup, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckEditorSpeechController), StringTable.kl())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.kM());
            }

            // The helper classes are patched only once the required patch succeeded, sharing the
            // same Harmony instance and screen manager.
            AddCardOverlayPatch.ApplyPatches(harmony, screenManager);
            CardPurchaseNavigator.ApplyPatches(harmony, screenManager);
            DeckStatsHook.ApplyPatches(harmony, screenManager);
            CraftAllConfirmNavigator.ApplyPatches(harmony, screenManager);
            DeckValidityHook.ApplyPatches(harmony, screenManager);
            FileLogger.Log(StringTable.km());
        }

        private static void Activate_Postfix(HUBEditDeckController __instance)
        {
            // Each call replaces the tracked controller; the push happens only while unregistered,
            // so re-activation just swaps _controller.
            if (s_instance == null) return;
            s_instance._controller = __instance;
            if (!s_instance._registered)
            {
                s_instance._registered = true;
                s_instance._screenManager.Push(s_instance);
            }
        }

        private static void Deactivate_Postfix(HUBEditDeckController __instance)
        {
            // Calls for a different controller are ignored, so tearing down a stale controller
            // cannot unregister the current one.
            if (s_instance == null || s_instance._controller != __instance) return;
            if (!s_instance._registered) return;
            s_instance._registered = false;
            s_instance._screenManager.Remove(s_instance);
            s_instance._controller = null;
        }

        public void Activate()
        {
            // Order matters: RefreshControls also rebuilds deck cards and collection count, which
            // AnnounceDeckSummary and EnterSection then read.
            RegisterFocusHandler();
            ClearHeldCard();
            RefreshControls();
            // During the tutorial the focused element is logged and remembered if it is active,
            // before the summary is spoken.
            if (FtueState.FtueIsRunning)
            {
                FileLogger.Log(string.Format(StringTable.kN(),
                    FtueState.FocusedElement != null ? FtueState.FocusedElement.gameObject.name : StringTable.K(),
                    FtueState.DeckEditorFtueCardId ?? StringTable.K(),
                    FtueState.DeckEditorFtueElement ?? StringTable.K(),
                    FtueState.DeckEditorFtueActive));
                Selectable focused = FtueState.FocusedElement;
                if (focused?.isActiveAndEnabled == true)
                {
                    _lastFocusedElement = FtueState.FocusedElement;
                }
            }
            AnnounceDeckSummary();
            // Interrupt is passed as false so this entry follows the summary passed to speech just
            // before it rather than cutting it off.
            EnterSection(Section.CollectionCards, true, false);
        }

        public void Focus()
        {
            ClearHeldCard();
            RefreshControls();
            RefreshDeckCards();
            RefreshCollectionCount();
            // While the tutorial runs, UpdateFtue does the announcing, so nothing is repeated here
            // after the refresh.
            if (FtueState.FtueIsRunning) return;
            AnnounceCurrent(true);
        }

        public void Enter()
        {
            // A card still held is dropped silently.
            if (_isDragging)
            {
                CancelHold(false);
            }
        }

        public void Exit()
        {
            if (_controller == null) return;
            AnnounceDeckSummary();
            AnnounceCurrent(false);
        }

        public string GetDescription()
        {
            if (_controller == null)
            {
                return StringTable.kn();
            }
            // -1 stands in for a missing deck size or for a section that has no card index.
            int deckSize = _controller.DataDeck?.WorkingDeck?.size ?? -1;
            int index = _section == Section.DeckCards ? _deckIndex : _section == Section.CollectionCards ? _collectionIndex : -1;
            return string.Format(StringTable.kO(), _section, index, deckSize, _category, _isDragging);
        }

        public void Reset()
        {
            // Without a controller this object takes itself off the screen manager and does
            // nothing else.
            if (_controller == null)
            {
                _registered = false;
                _screenManager.Remove(this);
                return;
            }

            // Gives the editor a grace of two inactive calls; for example, the first and second
            // inactive calls still handle input, and the third unregisters and clears _controller.
            // Any active call resets the counter.
            if (!IsScreenActive())
            {
                _inactiveFrames++;
                if (_inactiveFrames >= 3)
                {
                    FileLogger.Log(StringTable.ko());
                    _registered = false;
                    _screenManager.Remove(this);
                    _controller = null;
                    _inactiveFrames = 0;
                    return;
                }
            }
            else
            {
                _inactiveFrames = 0;
            }

            // The inactivity check above still runs while the application window is unfocused;
            // only input handling stops.
            if (!Application.isFocused) return;

            // A category change rebuilds the deck snapshot and selects its first card. It also
            // marks the collection as pending, because the old collection cursor no longer matches
            // the filtered list.
            if (_categorySelector != null && _categorySelector.CurrentVal != _category)
            {
                _category = _categorySelector.CurrentVal;
                RefreshDeckCards();
                _deckIndex = _deckCards.Length != 0 ? 0 : -1;
                _collectionIndex = -1;
                _collectionCount = 0;
                _collectionPending = true;
                if (_section == Section.DeckCards && _deckCards.Length != 0)
                {
                    SelectDeckCard(0, true, true);
                }
            }

            // Tutorial steps are not followed while a card is held, so a pending drop is not
            // interrupted.
            if (!_isDragging)
            {
                UpdateFtue();
            }

            // A single tutorial element owns the input; Tab, Escape and card keys below are not
            // processed.
            if (_ftueNavigating)
            {
                _ftueNavigator?.ResetPosition();
                return;
            }

            // An open popup consumes the input for this call.
            if (HandlePopup()) return;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Either Shift key reverses the cycle direction.
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                CycleSection(shift ? -1 : 1);
                return;
            }

            // Backspace counts only when no text field has focus. The order is: cancel a held
            // card, then repeat the tutorial hint, and only otherwise leave the editor.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTypingInInputField()))
            {
                if (_isDragging)
                {
                    CancelHold(true);
                    return;
                }
                if (FtueCardStep)
                {
                    AnnounceFtueHint();
                    return;
                }
                ExitEditor();
                return;
            }

            // The navigator sections hand input to their GridNavigator, and the two card lists go
            // to HandleCardInput with the matching source.
            switch (_section)
            {
                case Section.Actions:
                    _actionsNavigator?.ResetPosition();
                    return;
                case Section.Filters:
                    _filtersNavigator?.ResetPosition();
                    return;
                case Section.DeckCards:
                    HandleCardInput(CardSource.Deck);
                    return;
                case Section.CollectionCards:
                    HandleCardInput(CardSource.Collection);
                    return;
            }
        }

        /// <summary>
        /// Rebuilds the filter and action navigators on each call, so their items follow the
        /// buttons currently shown.
        /// </summary>
        private void RefreshControls()
        {
            if (_controller == null) return;

            _categorySelector = _controller.GetComponentInChildren<GlobalCategorySelector>(false);
            if (_categorySelector != null)
            {
                _category = _categorySelector.CurrentVal;
            }
            // Falls back to the fixed labels when localization has no usable text.
            _collectionLabel = Localize(StringTable.kP(), StringTable.kK());
            _deckLabel = Localize(StringTable.kp(), StringTable.kk());

            List<Selectable> filters = GetFilterToggles();
            _filtersNavigator = new GridNavigator(_screenManager.Speech) { AllowTab = false, RadioToggleMode = true, GroupName = StringTable.kQ() };
            _filtersNavigator.SetItems(filters, DescribeFilterToggle);

            // ReferenceEquals checks the C# reference rather than Unity object equality, so a
            // popup is fetched by reflection only while none has been stored.
            if (ReferenceEquals(_primaryPopup, null))
            {
                _primaryPopup = GetPopupField(_controller, StringTable.kq());
            }
            if (ReferenceEquals(_secondaryPopup, null))
            {
                _secondaryPopup = GetPopupField(_controller, StringTable.kR());
            }

            RebuildActions();

            // The drawer callback is added once, on the first controller whose CollectionDrawer is
            // present.
            if (!_collectionCallbackRegistered && _controller.CollectionDrawer != null)
            {
                _controller.CollectionDrawer.AddCollectionChangedCallback(OnCollectionChanged);
                _collectionCallbackRegistered = true;
            }
            RefreshDeckCards();
            RefreshCollectionCount();
        }

        /// <summary>
        /// Active toggles under the category selector in reading order, or an empty list when no
        /// selector was found.
        /// </summary>
        private List<Selectable> GetFilterToggles()
        {
            if (_categorySelector == null)
            {
                return new List<Selectable>();
            }
            return _categorySelector.GetComponentsInChildren<Toggle>(false)
                .Where(toggle => toggle.isActiveAndEnabled)
                .Cast<Selectable>()
                .OrderBy(selectable => GetLayoutKey(selectable.transform))
                .ToList();
        }

        /// <summary>
        /// Gathers active buttons under the controller, leaving out those inside card stubs, then
        /// appends the craft and help buttons.
        /// </summary>
        private void RebuildActions(Selectable focus = null)
        {
            if (_controller == null) return;

            var excluded = new HashSet<Selectable>(GetFilterToggles());
            List<Selectable> actions = _controller.GetComponentsInChildren<Button>(false)
                .Where(button => button.isActiveAndEnabled)
                .Where(button => button.GetComponentInParent<CardStubParts>() == null)
                .Where(button => !excluded.Contains(button))
                .Cast<Selectable>()
                .ToList();
            AddCraftButton(actions);
            AddHelpButton(actions);
            // Sorting after the appends puts the extra buttons into reading order with the rest.
            actions.Sort((first, second) => GetLayoutKey(first.transform).CompareTo(GetLayoutKey(second.transform)));

            _actionsNavigator = new GridNavigator(_screenManager.Speech) { AllowTab = false, GroupName = StringTable.Bx() };
            _actionsNavigator.SetItems(actions, GetActionLabel);
            _actionsNavigator.UseVerticalNavigation();
            FileLogger.Log(string.Format(StringTable.kr(), actions.Count,
                string.Join(StringTable.d(), actions.Select(selectable => DescribeForLog(selectable))),
                _craftButton != null ? StringTable.ks() : StringTable.kS()));

            // When a previously focused button is still in the new list, it is selected without
            // being announced, so rebuilding does not move the user.
            if (focus == null) return;
            int index = actions.IndexOf(focus);
            if (index >= 0)
            {
                _actionsNavigator.SelectItemAt(index, false, false);
            }
        }

        private static void PurchaseButtonSetup_Postfix()
        {
            DeckEditorSpeechController instance = s_instance;
            // Skipped unless this object is registered with a live controller.
            if (instance == null || !instance._registered || instance._controller == null) return;
            try
            {
                // Keeps the current action button only when the user is in the actions section.
                instance.RebuildActions(instance._section == Section.Actions ? instance._actionsNavigator?.Current : null);
            }
            catch (Exception exception)
            {
                // Exceptions are logged here rather than thrown back into the patched game method.
                FileLogger.LogError(StringTable.kT() + exception.Message);
            }
        }

        /// <summary>
        /// Reads private fields of the first CraftUnownedCardsButtonController in the scene by
        /// reflection. Visibility follows the cost container when one exists, otherwise the button
        /// itself. Any null field, hidden button or exception leaves _craftButton null and the list
        /// unchanged.
        /// </summary>
        private void AddCraftButton(List<Selectable> actions)
        {
            _craftButton = null;
            try
            {
                var craftController = UnityEngine.Object.FindFirstObjectByType<CraftUnownedCardsButtonController>();
                if (craftController == null) return;

                var purchaseButton = AccessTools.Field(typeof(CraftUnownedCardsButtonController), StringTable.kt())?.GetValue(craftController) as LabeledPurchaseButton;
                if (purchaseButton == null) return;

                var button = AccessTools.Field(typeof(LabeledPurchaseButton), StringTable.hw())?.GetValue(purchaseButton) as Button;
                if (button == null) return;

                var costContainer = AccessTools.Field(typeof(LabeledPurchaseButton), StringTable.kU())?.GetValue(purchaseButton) as GameObject;
                bool visible = costContainer != null ? costContainer.activeInHierarchy : button.gameObject.activeInHierarchy;
                if (!visible) return;

                _craftButton = button;
                _craftButtonLabel = GetPurchaseButtonLabel(purchaseButton);
                // The same button may already have been gathered from the controller's children,
                // so it is added only once.
                if (!actions.Contains(button))
                {
                    actions.Add(button);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts from the default label and an empty cost, replacing each with trimmed text when
        /// the reflected field holds non-blank text. Reflection failures keep the defaults; a cost
        /// is appended only when one was found.
        /// </summary>
        private static string GetPurchaseButtonLabel(LabeledPurchaseButton purchaseButton)
        {
            string label = StringTable.kj();
            string cost = string.Empty;
            try
            {
                var labelText = AccessTools.Field(typeof(LabeledPurchaseButton), StringTable.ku())?.GetValue(purchaseButton) as TMP_Text;
                var costText = AccessTools.Field(typeof(LabeledPurchaseButton), StringTable.ic())?.GetValue(purchaseButton) as TMP_Text;
                if (labelText != null && !string.IsNullOrWhiteSpace(labelText.text))
                {
                    label = labelText.text.Trim();
                }
                if (costText != null && !string.IsNullOrWhiteSpace(costText.text))
                {
                    cost = costText.text.Trim();
                }
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(cost))
            {
                return label + StringTable.d() + cost + StringTable.G() + Localize(StringTable.iK(), StringTable.Bh());
            }
            return label;
        }

        private void AddHelpButton(List<Selectable> actions)
        {
            if (_controller == null) return;

            // Nothing is added when an action already has a persistent onClick listener for the
            // method named by StringTable.BV.
            if (actions.Any(selectable => SelectableLabelResolver.HasPersistentMethod(selectable as Button, StringTable.BV()))) return;

            // Inactive children are searched too, so the log can tell a missing button apart from
            // one that exists but is hidden.
            Button button = _controller.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(candidate => SelectableLabelResolver.HasPersistentMethod(candidate, StringTable.BV()));
            if (button == null)
            {
                FileLogger.LogWarning(StringTable.kV());
                return;
            }
            if (!button.isActiveAndEnabled)
            {
                FileLogger.Log(StringTable.kv() + button.gameObject.name + StringTable.kW());
                return;
            }
            actions.Add(button);
            FileLogger.Log(StringTable.kv() + button.gameObject.name + StringTable.kw());
        }

        /// <summary>
        /// For logging only: the object name, plus the persistent onClick method names when the
        /// button has any.
        /// </summary>
        private static string DescribeForLog(Selectable selectable)
        {
            string methods = SelectableLabelResolver.GetPersistentMethodNames(selectable as Button);
            if (!string.IsNullOrEmpty(methods))
            {
                return selectable.gameObject.name + StringTable.iX() + methods;
            }
            return selectable.gameObject.name;
        }

        private string GetActionLabel(Selectable selectable)
        {
            // The craft button gets the cached label with its cost instead of the generic
            // description.
            if (_craftButton != null && ReferenceEquals(selectable, _craftButton))
            {
                return _craftButtonLabel;
            }
            return GridNavigator.DescribeSelectable(selectable);
        }

        private void OnCollectionChanged(int count)
        {
            // The count is stored even while unregistered, so HasItems sees it on the next entry.
            _collectionCount = count;
            if (!_registered || _controller == null) return;
            // Consumes the pending flag only while the collection section is current; a count of
            // zero clears the flag without selecting a card.
            if (_section == Section.CollectionCards && _collectionPending)
            {
                _collectionPending = false;
                if (count > 0)
                {
                    SelectCollectionCard(0, true, false);
                }
            }
        }

        /// <summary>
        /// While a collection card is held, the deck counts as having items even when empty, so the
        /// first copy can be dropped into it. The collection likewise counts while a deck card is
        /// held, and a pending collection counts as non-empty.
        /// </summary>
        private bool HasItems(Section section)
        {
            switch (section)
            {
                case Section.Actions:
                    return _actionsNavigator != null && _actionsNavigator.Count > 0;
                case Section.Filters:
                    return _filtersNavigator != null && _filtersNavigator.Count > 0;
                case Section.DeckCards:
                    return _deckCards.Length != 0 || (_isDragging && _heldDropAction == CardDropAction.Add);
                case Section.CollectionCards:
                    return _collectionCount > 0 || _collectionPending || (_isDragging && _heldDropAction == CardDropAction.Remove);
                default:
                    return false;
            }
        }

        private void CycleSection(int direction)
        {
            // While a card is held or a tutorial card step is active, only the two card lists take
            // part in the cycle.
            Section[] order = _isDragging || FtueCardStep
                ? new[] { Section.DeckCards, Section.CollectionCards }
                : new[] { Section.Actions, Section.Filters, Section.DeckCards, Section.CollectionCards };
            int current = Array.IndexOf(order, _section);
            // When the current section is outside the reduced order, for example Actions while
            // holding, the first section with items is entered.
            if (current < 0)
            {
                for (int i = 0; i < order.Length; i++)
                {
                    if (HasItems(order[i]))
                    {
                        EnterSection(order[i], true, true);
                        return;
                    }
                }
                return;
            }
            for (int step = 1; step <= order.Length; step++)
            {
                // Wraps in both directions; for example, current 0 and direction -1 with 4
                // sections gives ((0 - 1) % 4 + 4) % 4 = 3, the collection. When no other section
                // has items, the last step lands on the current section again.
                Section candidate = order[((current + direction * step) % order.Length + order.Length) % order.Length];
                if (HasItems(candidate))
                {
                    EnterSection(candidate, true, true);
                    return;
                }
            }
        }

        private void EnterSection(Section section, bool announce, bool interrupt)
        {
            // An empty target falls back in the order collection, deck, filters, actions, and the
            // redirect is logged. When none has items, the section stays unchanged.
            if (!HasItems(section))
            {
                Section requested = section;
                if (HasItems(Section.CollectionCards)) section = Section.CollectionCards;
                else if (HasItems(Section.DeckCards)) section = Section.DeckCards;
                else if (HasItems(Section.Filters)) section = Section.Filters;
                else if (HasItems(Section.Actions)) section = Section.Actions;
                else return;
                FileLogger.Log(string.Format(StringTable.kX(), requested, _deckCards.Length, _collectionCount, _isDragging, section));
            }

            _section = section;
            // Entering any section returns the detail cursor to the summary line.
            _detailIndex = -1;
            switch (section)
            {
                case Section.Actions:
                    _actionsNavigator?.MoveHorizontal(announce, interrupt);
                    return;
                case Section.Filters:
                    _filtersNavigator?.MoveHorizontal(announce, interrupt);
                    return;
                case Section.DeckCards:
                    // An empty deck is reachable only while a collection card is held; the index
                    // is cleared so the drop target has no current card.
                    if (_deckCards.Length == 0)
                    {
                        _deckIndex = -1;
                        if (announce)
                        {
                            Speak(_deckLabel + StringTable.gM(), interrupt);
                        }
                        return;
                    }
                    if (announce)
                    {
                        Speak(_deckLabel, interrupt);
                    }
                    SelectDeckCard(0, announce, false);
                    return;
                case Section.CollectionCards:
                    // The count is re-read first. When it is zero, the section is entered anyway
                    // and marked pending, so OnCollectionChanged selects the first card later.
                    RefreshCollectionCount();
                    if (_collectionCount > 0)
                    {
                        _collectionPending = false;
                        if (announce)
                        {
                            Speak(_collectionLabel, interrupt);
                        }
                        SelectCollectionCard(0, announce, false);
                        return;
                    }
                    _collectionPending = true;
                    if (announce)
                    {
                        Speak(_collectionLabel + StringTable.kx(), interrupt);
                    }
                    return;
            }
        }

        private void AnnounceCurrent(bool interrupt)
        {
            // The navigator sections ignore the interrupt argument and pass true for both flags.
            switch (_section)
            {
                case Section.Actions:
                    _actionsNavigator?.MoveVertical(true, true);
                    return;
                case Section.Filters:
                    _filtersNavigator?.MoveVertical(true, true);
                    return;
                case Section.DeckCards:
                    // With no card selected, the section is re-entered, which selects its first
                    // card or reports it empty.
                    if (_deckIndex >= 0)
                    {
                        AnnounceCard(CardSource.Deck, interrupt);
                        return;
                    }
                    EnterSection(Section.DeckCards, true, interrupt);
                    return;
                case Section.CollectionCards:
                    if (_collectionIndex >= 0)
                    {
                        AnnounceCard(CardSource.Collection, interrupt);
                        return;
                    }
                    EnterSection(Section.CollectionCards, true, interrupt);
                    return;
            }
        }

        private void HandleCardInput(CardSource source)
        {
            // The tutorial lock applies only once its target card was focused; until then the
            // arrows still move normally.
            bool ftueLocked = FtueState.FtueIsRunning && !string.IsNullOrEmpty(_ftueTargetCardId);
            // Keys are checked in a fixed order and at most one is handled per call.
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (ftueLocked)
                {
                    AnnounceCard(source, true);
                    return;
                }
                MoveCard(source, 1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (ftueLocked)
                {
                    AnnounceCard(source, true);
                    return;
                }
                MoveCard(source, -1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Up and down step through the detail lines of the current card rather than
                // between cards.
                StepDetails(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                StepDetails(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.I))
            {
                if (FtueCardStep)
                {
                    AnnounceCard(source, true);
                    return;
                }
                InspectCard(source);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter drops onto the current list while holding, otherwise it picks up the
                // current card.
                if (_isDragging)
                {
                    DropCard(source);
                    return;
                }
                PickUpCard(source);
            }
        }

        /// <summary>
        /// Movement stops at both ends without wrapping; for example, with 5 cards at index 4, a
        /// step of +1 gives 5, which is out of range, so nothing happens.
        /// </summary>
        private void MoveCard(CardSource source, int delta)
        {
            _detailIndex = -1;
            if (source == CardSource.Deck)
            {
                if (_deckCards.Length == 0) return;
                int target = _deckIndex + delta;
                if (target < 0 || target >= _deckCards.Length) return;
                SelectDeckCard(target, true, true);
                return;
            }

            // The count is re-read because the drawer may have changed since the last step.
            int count = RefreshCollectionCount();
            if (count == 0) return;
            int next = _collectionIndex + delta;
            if (next < 0 || next >= count) return;
            // The drawer returns the neighbouring card with its own index, and both replace the
            // cursor, so the drawer's index is used rather than the arithmetic above.
            KeyValuePair<ArchetypeDBCards, int> entry = delta > 0
                ? _controller.CollectionDrawer.GetNextCard(_currentCollectionCard, _collectionIndex)
                : _controller.CollectionDrawer.GetPreviousCard(_currentCollectionCard, _collectionIndex);
            _currentCollectionCard = entry.Key;
            _collectionIndex = entry.Value;
            AnnounceCard(CardSource.Collection, true);
        }

        private void SelectDeckCard(int index, bool announce, bool interrupt = true)
        {
            // An out-of-range index clears the selection and speaks nothing.
            if (index < 0 || index >= _deckCards.Length)
            {
                _deckIndex = -1;
                return;
            }
            _deckIndex = index;
            _detailIndex = -1;
            if (announce)
            {
                AnnounceCard(CardSource.Deck, interrupt);
            }
        }

        private void SelectCollectionCard(int index, bool announce, bool interrupt = true)
        {
            int count = RefreshCollectionCount();
            if (count == 0)
            {
                _collectionIndex = -1;
                return;
            }
            // The drawer is only stepped through, so the walk starts from the entry returned for
            // (null, -1) and advances index times. It stops at the last card; for example, with 3
            // cards and index 5 it advances to index 2 and then stops.
            KeyValuePair<ArchetypeDBCards, int> entry = _controller.CollectionDrawer.GetNextCard(null, -1);
            _currentCollectionCard = entry.Key;
            _collectionIndex = entry.Value;
            for (int step = 0; step < index && _collectionIndex < count - 1; step++)
            {
                entry = _controller.CollectionDrawer.GetNextCard(_currentCollectionCard, _collectionIndex);
                _currentCollectionCard = entry.Key;
                _collectionIndex = entry.Value;
            }
            _detailIndex = -1;
            if (announce)
            {
                AnnounceCard(CardSource.Collection, interrupt);
            }
        }

        private void RefreshDeckCards()
        {
            if (_controller?.DataDeck == null)
            {
                _deckCards = Array.Empty<ArchetypeDBCards>();
                return;
            }
            // With no selector, CardCategory.All is used; a sorting failure leaves an empty deck
            // list.
            CardCategory category = _categorySelector != null ? _categorySelector.CurrentVal : CardCategory.All;
            try
            {
                _deckCards = CardSortHelper.SortDeck(_controller.DataDeck, category);
            }
            catch
            {
                _deckCards = Array.Empty<ArchetypeDBCards>();
            }
            // Clamps the cursor into the new array; for example, index 7 with 5 cards becomes 4,
            // and an empty array gives -1.
            if (_deckIndex >= _deckCards.Length)
            {
                _deckIndex = _deckCards.Length - 1;
            }
        }

        private int RefreshCollectionCount()
        {
            // Zero when there is no controller or drawer; the clamp below keeps _collectionIndex
            // at most count - 1, which is -1 when the count is zero.
            _collectionCount = _controller?.CollectionDrawer != null ? _controller.CollectionDrawer.GetCurrentCollectionAmount() : 0;
            if (_collectionIndex >= _collectionCount)
            {
                _collectionIndex = _collectionCount - 1;
            }
            return _collectionCount;
        }

        private ArchetypeDBCards GetCard(CardSource source)
        {
            if (source == CardSource.Deck)
            {
                if (_deckIndex < 0 || _deckIndex >= _deckCards.Length) return null;
                return _deckCards[_deckIndex];
            }
            // The collection returns the tracked card object rather than indexing, guarded by a
            // valid index and a positive count.
            if (_collectionIndex < 0 || _collectionCount <= 0) return null;
            return _currentCollectionCard;
        }

        private void AnnounceCard(CardSource source, bool interrupt)
        {
            ArchetypeDBCards card = GetCard(source);
            if (card == null) return;
            // A new card invalidates the cached detail lines, so StepDetails rebuilds them for
            // this card.
            _detailLines.Clear();
            _detailIndex = -1;
            int position = source == CardSource.Deck ? _deckIndex : _collectionIndex;
            int total = source == CardSource.Deck ? _deckCards.Length : _collectionCount;
            // Position is one-based for listening; for example, index 0 of 12 cards is passed as 1
            // and 12.
            _screenManager.Speech.A(SpeechFormatter.FormatWithDescription(DescribeCard(card), null, position + 1, total), interrupt);
        }

        private string DescribeCard(ArchetypeDBCards card)
        {
            // The name comes from the database row of the preferred print when one is found,
            // otherwise from the archetype's own localized name.
            ICardDataRow preferred = GetPreferredCard(card);
            CardDataRow row = preferred != null ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(preferred.CardID) : null;
            string name = row != null ? CardTextHelper.GetCardDisplayName(row) : card.LocalizedCardName();
            int inDeck = card.TotalDeckQuantity();
            int owned = GetOwnedQuantity(card);
            var parts = new List<string> { name };
            // The deck quantity is added only when above zero.
            if (inDeck > 0)
            {
                parts.Add(string.Format(StringTable.kY(), inDeck));
            }
            // The owned state follows: not owned, or the owned count plus at most one shortfall
            // note. For example, 3 in deck and 2 owned adds the ky note. With 2 in deck and 4
            // owned, the kZ note is added only when some single print is short.
            if (owned <= 0)
            {
                parts.Add(StringTable.b());
            }
            else
            {
                parts.Add(string.Format(StringTable.C(), owned));
                if (inDeck > owned)
                {
                    parts.Add(StringTable.ky());
                }
                else if (HasMissingCopies(card))
                {
                    parts.Add(StringTable.kZ());
                }
            }
            return string.Join(StringTable.d(), parts);
        }

        /// <summary>
        /// Any exception counts as owning none.
        /// </summary>
        private static int GetOwnedQuantity(ArchetypeDBCards card)
        {
            try
            {
                return card.TotalOwnedQuantity();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks each print separately; for example, 2 copies of print A in the deck with 1 of A
        /// and 3 of B owned returns true, even though the total owned covers the deck. Exceptions
        /// end the check with false.
        /// </summary>
        private static bool HasMissingCopies(ArchetypeDBCards card)
        {
            try
            {
                foreach (ICardDataRow row in card.Cards)
                {
                    if (row == null) continue;
                    int inDeck = card.TotalDeckQuantityForSpecificCard(row.CardID);
                    if (inDeck > 0 && card.TotalOwnedQuantityForSpecificCard(row.CardID) < inDeck)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static ICardDataRow GetPreferredCard(ArchetypeDBCards card)
        {
            try
            {
                // Returns null on any exception; callers then fall back or stop.
                return CardDataRowExtensions.GetPreferredDisplayCard(card);
            }
            catch
            {
                return null;
            }
        }

        private void StepDetails(int delta)
        {
            // Only the two card sections reach here, so anything other than the deck reads the
            // collection card.
            ArchetypeDBCards card = GetCard(_section == Section.DeckCards ? CardSource.Deck : CardSource.Collection);
            if (card == null) return;

            // Lines are built on first use and kept until AnnounceCard clears them; a card without
            // a database row gets no lines.
            if (_detailLines.Count == 0)
            {
                ICardDataRow preferred = GetPreferredCard(card);
                CardDataRow row = preferred != null ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(preferred.CardID) : null;
                if (row != null)
                {
                    _detailLines.AddRange(CardTextHelper.GetDetailLines(row));
                }
            }

            // -1 is the summary line; for example, with 3 lines, down from -1 goes to 0, down at 2
            // stays put, and up from 0 returns to the summary. Up at the summary does nothing.
            int next = _detailIndex + delta;
            if (next < -1) return;
            if (next == -1)
            {
                _detailIndex = -1;
                _screenManager.Speech.A(DescribeCard(card), true);
                return;
            }
            if (next >= _detailLines.Count) return;
            _detailIndex = next;
            _screenManager.Speech.A(_detailLines[_detailIndex], true);
        }

        private void PickUpCard(CardSource source)
        {
            ArchetypeDBCards card = GetCard(source);
            if (card == null) return;

            // The direction depends on the source list alone: a deck card can only be removed and
            // a collection card only added.
            CardDropAction action = source == CardSource.Deck ? CardDropAction.Remove : CardDropAction.Add;
            // A tutorial step that expects the other direction refuses the pickup and repeats the
            // hint.
            if (FtueCardStep)
            {
                CardDropAction? expected = GetFtueDropAction();
                if (expected.HasValue && expected.Value != action)
                {
                    AnnounceFtueHint();
                    return;
                }
            }

            // Deck cards first try the print actually used in the deck, then fall back to the
            // general preferred print.
            ICardDataRow cardRow = source != CardSource.Deck
                ? GetPreferredCard(card)
                : TryGet(() => CardDataRowExtensions.GetPreferredDisplayCardForDeck(card)) ?? GetPreferredCard(card);
            if (cardRow == null)
            {
                Speak(StringTable.kz() + card.LocalizedCardName(), true);
                return;
            }

            _heldCard = cardRow;
            _heldDropAction = action;
            _heldFromSection = _section;
            _heldCardName = card.LocalizedCardName();
            _isDragging = true;
            // The static editor flag on the game's controller is set alongside local state and
            // cleared again in ClearHeldCard.
            HUBEditDeckController.IsEditorDragging = true;
            // During a tutorial card step, the spoken pickup message also contains the phrase for
            // the expected destination.
            if (FtueCardStep)
            {
                Speak(StringTable.HQ() + _heldCardName + StringTable.LA()
                      + (_heldDropAction == CardDropAction.Add ? StringTable.LB() : StringTable.La())
                      + StringTable.GI(), true);
                return;
            }
            Speak(StringTable.HQ() + _heldCardName, true);
        }

        private void DropCard(CardSource target)
        {
            // Only two drops change the deck: adding a collection card onto the deck, or removing
            // a deck card onto the collection.
            bool addsToDeck = _heldDropAction == CardDropAction.Add && target == CardSource.Deck;
            bool removesFromDeck = _heldDropAction == CardDropAction.Remove && target == CardSource.Collection;
            if (!addsToDeck && !removesFromDeck)
            {
                // A drop back onto the list the card came from cancels the hold.
                if (target == ToCardSource(_heldFromSection))
                {
                    CancelHold(true);
                    return;
                }
                string destination = _heldDropAction == CardDropAction.Add ? StringTable.LC() : StringTable.Lb();
                Speak(StringTable.Lc() + destination + StringTable.LD() + _heldCardName + StringTable.GI(), true);
                return;
            }

            // The held state is copied first because ClearHeldCard below wipes it before the
            // result is spoken.
            ICardDataRow card = _heldCard;
            string cardName = _heldCardName;
            CardDropAction action = _heldDropAction;
            Section returnSection = _heldFromSection;
            bool ftueRunning = FtueState.FtueIsRunning;
            if (card == null)
            {
                CancelHold(true);
                return;
            }

            // Capacity is checked only for additions. Outside the tutorial a full deck aborts the
            // drop and returns to the starting section.
            bool canApply = action != CardDropAction.Add || _controller.CanAddCard(card, DeckEditorGameMode.CurrentGameMode);
            if (!canApply && !ftueRunning)
            {
                ClearHeldCard();
                _section = returnSection;
                Speak(StringTable.Ld() + cardName + StringTable.HL() + GetDeckFullSuffix(), true);
                AnnounceCurrent(false);
                return;
            }

            // During the tutorial a drop that cannot be added changes nothing in the deck, but
            // still runs CompleteFtueDrop so the tutorial can advance.
            if (action == CardDropAction.Add)
            {
                if (canApply)
                {
                    _controller.AddCard(card, true);
                }
            }
            else
            {
                _controller.RemoveCard(card);
            }

            if (ftueRunning)
            {
                CompleteFtueDrop();
            }
            // Refreshing before speaking lets GetDeckCountSuffix read the updated deck array.
            ClearHeldCard();
            RefreshControls();
            _section = returnSection;
            if (!canApply)
            {
                Speak(StringTable.LE() + cardName + GetDeckFullSuffix(), true);
            }
            else
            {
                string verb = action == CardDropAction.Add ? StringTable.da() : StringTable.dA();
                Speak(verb + StringTable.G() + cardName + GetDeckCountSuffix(cardName), true);
            }
            AnnounceCurrent(false);
        }

        /// <summary>
        /// Returns extra text only when the working deck already holds at least the size required
        /// by the current game mode; any failure gives an empty string.
        /// </summary>
        private string GetDeckFullSuffix()
        {
            try
            {
                SharedSDKUtils.DeckInfo deck = _controller?.DataDeck?.WorkingDeck;
                int deckSize = ManagerSingleton<DeckValidationManager>.instance.GetDeckSizeForGameMode(DeckEditorGameMode.CurrentGameMode);
                if (deck != null && deck.size >= deckSize)
                {
                    return StringTable.Le();
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// During the tutorial the game waits for a real drag onto its drop target; completes that
        /// pending drop so the tutorial advances after a keyboard move.
        /// </summary>
        private void CompleteFtueDrop()
        {
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects. Only the first
                // target with its pending flag set is completed.
                foreach (DeckEditorCardDropTarget target in Resources.FindObjectsOfTypeAll<DeckEditorCardDropTarget>())
                {
                    // Each reflected field may be null, in which case the null-conditional calls
                    // turn that step into a no-op.
                    if (s_dropPendingField?.GetValue(target) is bool pending && pending)
                    {
                        (s_dropCallbackField?.GetValue(target) as UnityAction)?.Invoke();
                        s_dropPendingField?.SetValue(target, false);
                        s_dropCallbackField?.SetValue(target, null);
                        var originalParent = s_dropOriginalParentField?.GetValue(target) as Transform;
                        if (originalParent != null)
                        {
                            target.transform.SetParent(originalParent);
                        }
                        FileLogger.Log(StringTable.LF());
                        return;
                    }
                }
                FileLogger.Log(StringTable.Lf());
            }
            catch (Exception exception)
            {
                FileLogger.LogWarning(StringTable.LG() + exception.Message);
            }
        }

        private string GetDeckCountSuffix(string cardName)
        {
            // Matches by localized name against the filtered, refreshed deck array; when no entry
            // matches, for example after the last copy was removed, StringTable.LH is used instead
            // of a count.
            foreach (ArchetypeDBCards card in _deckCards)
            {
                if (string.CompareOrdinal(card.LocalizedCardName(), cardName) == 0)
                {
                    return string.Format(StringTable.Lg(), card.TotalDeckQuantity());
                }
            }
            return StringTable.LH();
        }

        private void CancelHold(bool announce)
        {
            // The name is read before ClearHeldCard empties it.
            string cardName = _heldCardName;
            ClearHeldCard();
            if (announce)
            {
                Speak(StringTable.Lh() + cardName, true);
            }
        }

        /// <summary>
        /// Drop action and source section are left as they are; they are read only while
        /// _isDragging is true.
        /// </summary>
        private void ClearHeldCard()
        {
            _isDragging = false;
            _heldCard = null;
            _heldCardName = string.Empty;
            HUBEditDeckController.IsEditorDragging = false;
        }

        private static CardSource ToCardSource(Section section)
        {
            // Every section other than DeckCards maps to the collection.
            if (section != Section.DeckCards)
            {
                return CardSource.Collection;
            }
            return CardSource.Deck;
        }

        private static bool FtueCardStep
        {
            // True only while the tutorial runs and names a card.
            get { return FtueState.FtueIsRunning && !string.IsNullOrEmpty(FtueState.DeckEditorFtueCardId); }
        }

        private void AnnounceFtueHint()
        {
            // With no element key, StringTable.R is used as the lookup key.
            string area = DescribeFtueArea(FtueState.DeckEditorFtueElement ?? StringTable.R());
            // When the target card was already focused, only the area is named; otherwise the card
            // name is added, falling back to the raw id or StringTable.LJ. The current item is
            // then repeated without interrupting.
            if (!string.IsNullOrEmpty(_ftueTargetCardId))
            {
                Speak(StringTable.LI() + area + StringTable.Li(), true);
            }
            else
            {
                string cardId = FtueState.DeckEditorFtueCardId;
                CardDataRow row = !string.IsNullOrEmpty(cardId) ? ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId) : null;
                string cardName = row == null ? cardId ?? StringTable.LJ() : row.LocalizedCardName;
                Speak(StringTable.LI() + area + StringTable.G() + cardName, true);
            }
            AnnounceCurrent(false);
        }

        /// <summary>
        /// Handles three states in turn: tutorial off clears all tutorial tracking, a card step
        /// tries to focus the named card, and an element step hands input to the single-element
        /// navigator.
        /// </summary>
        private void UpdateFtue()
        {
            if (!FtueState.FtueIsRunning)
            {
                _lastFtueCardId = string.Empty;
                _ftueTargetCardId = string.Empty;
                ClearFtueFocus();
                return;
            }

            string cardId = FtueState.DeckEditorFtueCardId;
            if (!string.IsNullOrEmpty(cardId))
            {
                // A card step never uses element focus, so that is cleared before the repeat
                // check.
                ClearFtueFocus();
                // The same card id is handled once, so per-call polling does not repeat the
                // announcement.
                if (cardId == _lastFtueCardId) return;
                _lastFtueCardId = cardId;
                CardDataRow row = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId);
                string cardName = row != null ? row.LocalizedCardName : cardId;
                string elementKey = FtueState.DeckEditorFtueElement ?? StringTable.R();
                string area = DescribeFtueArea(elementKey);
                bool focused = FocusFtueCard(cardId);
                // The target id is kept only when focusing succeeded, which is what locks the left
                // and right arrows in HandleCardInput.
                _ftueTargetCardId = focused ? cardId : string.Empty;
                FileLogger.Log(string.Format(StringTable.Lj(), elementKey, cardId, cardName, focused, focused ? StringTable.Lk() : StringTable.LK()));
                Speak(focused ? StringTable.LI() + area + StringTable.Li() : StringTable.LI() + area + StringTable.G() + cardName, false);
                return;
            }

            // Without a card id the card tracking is reset, so the same card is announced again if
            // a later step names it.
            _lastFtueCardId = string.Empty;
            _ftueTargetCardId = string.Empty;
            Selectable element = FtueState.FocusedElement;
            // A missing or inactive element ends tutorial navigation, returning input to the
            // normal handlers.
            if (element == null || !element.isActiveAndEnabled)
            {
                ClearFtueFocus();
                return;
            }
            // The same element is not announced again on later calls.
            if (element == _ftueElement) return;

            _ftueElement = element;
            _ftueNavigating = true;
            string key = FtueState.DeckEditorFtueElement ?? StringTable.R();
            // Toggles switch the navigator into radio mode before it receives the one-item list.
            _ftueNavigator.RadioToggleMode = element is Toggle;
            _ftueNavigator.SetItems(new List<Selectable> { element }, null);
            FileLogger.Log(StringTable.LL() + key + StringTable.Ll() + element.gameObject.name);
            Speak(DescribeFtueElement(key, element), true);
            _ftueNavigator.MoveHorizontal(false, false);
        }

        private void ClearFtueFocus()
        {
            _ftueNavigating = false;
            _ftueElement = null;
        }

        /// <summary>
        /// A fixed table from element keys to spoken text; unknown keys get a prefix plus the
        /// generic description of the element.
        /// </summary>
        private static string DescribeFtueElement(string elementKey, Selectable element)
        {
            if (elementKey == StringTable.LM()) return StringTable.LO();
            if (elementKey == StringTable.Lm()) return StringTable.Lo();
            if (elementKey == StringTable.LN()) return StringTable.LP();
            if (elementKey == StringTable.Ln()) return StringTable.Lp();
            if (elementKey == StringTable.hs()) return StringTable.LQ();
            if (elementKey == StringTable.eB()) return StringTable.Lq();
            return StringTable.LR() + GridNavigator.DescribeSelectable(element);
        }

        /// <summary>
        /// Pairs of keys share an area, and unknown keys get the default area.
        /// </summary>
        private static string DescribeFtueArea(string elementKey)
        {
            if (elementKey == StringTable.Lr() || elementKey == StringTable.LS()) return StringTable.LU();
            if (elementKey == StringTable.Ls() || elementKey == StringTable.LT()) return StringTable.Lu();
            if (elementKey == StringTable.Lt()) return StringTable.LV();
            return StringTable.Lv();
        }

        /// <summary>
        /// Uses the same key groups as DescribeFtueArea: the first group and the single key map to
        /// Add, the second group to Remove, and any other key gives null, which allows either
        /// direction.
        /// </summary>
        private static CardDropAction? GetFtueDropAction()
        {
            string element = FtueState.DeckEditorFtueElement;
            if (element == StringTable.Lr() || element == StringTable.LS() || element == StringTable.Lt())
            {
                return CardDropAction.Add;
            }
            if (element == StringTable.Ls() || element == StringTable.LT())
            {
                return CardDropAction.Remove;
            }
            return null;
        }

        private bool FocusFtueCard(string cardId)
        {
            CardDataRow row = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId);
            // A card missing from the database cannot be focused.
            if (row == null) return false;

            CardDropAction? action = GetFtueDropAction();
            // A known direction decides where to look: an addition starts from the collection and
            // a removal from the deck. With no direction, the deck is tried first.
            if (action.HasValue)
            {
                switch (action.Value)
                {
                    case CardDropAction.Add:
                        return FocusCollectionCard(row);
                    case CardDropAction.Remove:
                        return FocusDeckCard(row);
                }
            }
            return FocusDeckCard(row) || FocusCollectionCard(row);
        }

        private bool FocusDeckCard(ICardDataRow card)
        {
            // Selects the first archetype containing the card; an exception counts as not
            // containing it.
            for (int i = 0; i < _deckCards.Length; i++)
            {
                bool contains;
                try
                {
                    contains = _deckCards[i].HasCard(card);
                }
                catch
                {
                    contains = false;
                }
                if (contains)
                {
                    // The section is set directly rather than through EnterSection, so the
                    // first-card selection there does not override this card.
                    _section = Section.DeckCards;
                    Speak(_deckLabel, false);
                    SelectDeckCard(i, true, false);
                    return true;
                }
            }
            return false;
        }

        private bool FocusCollectionCard(ICardDataRow card)
        {
            if (_controller?.CollectionDrawer == null) return false;
            // The drawer's index must also fall inside the refreshed count, otherwise focusing
            // fails.
            int index = _controller.CollectionDrawer.GetCardIndex(card.ArchetypeID);
            if (index < 0) return false;
            RefreshCollectionCount();
            if (index >= _collectionCount) return false;
            _section = Section.CollectionCards;
            Speak(_collectionLabel, false);
            SelectCollectionCard(index, true, false);
            return true;
        }

        private void InspectCard(CardSource source)
        {
            // Inspecting is refused while a card is held.
            if (_isDragging)
            {
                Speak(StringTable.LW(), true);
                return;
            }
            ArchetypeDBCards card = GetCard(source);
            if (card == null) return;
            ICardDataRow preferred = GetPreferredCard(card);
            if (preferred == null) return;

            if (source == CardSource.Deck)
            {
                // Deck cards are inspected by clicking their stub button in the deck panel;
                // collection cards are scrolled to first, and OnCardScrolled clicks the stub.
                CardStubParts stub = _controller.DeckPanel.GetCardButton(preferred.CardID);
                if (stub != null && stub.CardButton != null)
                {
                    stub.CardButton.onClick.Invoke();
                    return;
                }
                Speak(StringTable.Lw(), true);
                return;
            }
            _controller.CollectionDrawer.ScrollToCard(preferred.CardID, OnCardScrolled);
        }

        private void AnnounceDeckSummary()
        {
            // Without a working deck only the screen name is spoken.
            if (_controller?.DataDeck?.WorkingDeck == null)
            {
                Speak(Name, true);
                return;
            }
            SharedSDKUtils.DeckInfo deck = _controller.DataDeck.WorkingDeck;
            // 60 stays when the size lookup throws, and validity stays false when its check
            // throws.
            int deckSize = 60;
            try
            {
                deckSize = ManagerSingleton<DeckValidationManager>.instance.GetDeckSizeForGameMode(DeckEditorGameMode.CurrentGameMode);
            }
            catch
            {
            }
            bool valid = false;
            try
            {
                valid = _controller.DataDeck.IsValidQuick(DeckEditorGameMode.CurrentGameMode);
            }
            catch
            {
            }
            string deckName = string.IsNullOrEmpty(deck.deckName) ? StringTable.LX() : deck.deckName;
            _screenManager.Speech.A(string.Format(StringTable.Lx(), deckName, deck.size, deckSize, valid ? StringTable.kF() : StringTable.ke()), true);
            // The paused title is set after the summary line.
            _screenManager.SetPausedTitle(this, Name);
        }

        private void ExitEditor()
        {
            if (_controller == null) return;
            try
            {
                // The close method is looked up by name on each call.
                MethodInfo closeMethod = AccessTools.Method(typeof(HUBEditDeckController), StringTable.LY());
                if (closeMethod == null)
                {
                    FileLogger.LogWarning(StringTable.Ly());
                    return;
                }
                // The same delegate is given to CanExit, and it runs here only when CanExit
                // returns true; exceptions are logged as warnings.
                Action close = () => closeMethod.Invoke(_controller, null);
                if (_controller.CanExit(close))
                {
                    close();
                }
            }
            catch (Exception exception)
            {
                FileLogger.LogWarning(StringTable.LZ() + exception.Message);
            }
        }

        private void Speak(string text, bool interrupt)
        {
            _screenManager.Speech.A(text, interrupt);
        }

        /// <summary>
        /// Returns false when main-menu navigation reports a different current screen, or when the
        /// controller's object is inactive. An exception in either check is ignored and the check
        /// counts as passed.
        /// </summary>
        private bool IsScreenActive()
        {
            if (_controller == null) return false;
            try
            {
                MainMenuNavigation_P navigation = ManagerSingleton<RainierManager>.instance?._mainMenuController?.navigation;
                if (navigation != null && navigation.currentScreen != null && !ReferenceEquals(navigation.currentScreen, _controller))
                {
                    return false;
                }
            }
            catch
            {
            }
            try
            {
                if (!_controller.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Returns the fallback when localization is missing, throws, or yields blank text or text
        /// containing the StringTable.a marker.
        /// </summary>
        private static string Localize(string key, string fallback)
        {
            try
            {
                string text = TPCI.Localization.LocalizationManager.Instance?.GetString(key);
                if (!string.IsNullOrWhiteSpace(text) && !text.Contains(StringTable.a()))
                {
                    return text;
                }
            }
            catch
            {
            }
            return fallback;
        }

        private string DescribeFilterToggle(Selectable selectable)
        {
            // Combines the tab's localized name, the visible text and the on or off state. With
            // both a name and visible text there are three parts; without a name, the visible text
            // or the object name comes first.
            string filterName = GetFilterName(selectable);
            TMP_Text text = selectable.GetComponentInChildren<TMP_Text>(false);
            string visibleText = text != null && !string.IsNullOrWhiteSpace(text.text) ? text.text.Trim() : null;
            Toggle toggle = selectable as Toggle;
            string state = toggle != null && toggle.isOn ? StringTable.Km() : StringTable.ki();

            var parts = new List<string>();
            parts.Add(string.IsNullOrWhiteSpace(filterName) ? visibleText ?? selectable.gameObject.name : filterName);
            if (!string.IsNullOrWhiteSpace(filterName) && !string.IsNullOrWhiteSpace(visibleText))
            {
                parts.Add(visibleText + StringTable.Lz());
            }
            parts.Add(state);
            return string.Join(StringTable.d(), parts);
        }

        private string GetFilterName(Selectable selectable)
        {
            try
            {
                if (_categorySelector == null) return null;
                // The tab is matched by reference between its inner toggle and the given
                // selectable; any failure gives null.
                foreach (GenericFilterTab<CardCategory> tab in _categorySelector.AllTabs)
                {
                    if (tab?.Toggle != null && ReferenceEquals(tab.Toggle.MyToggle, selectable))
                    {
                        return LocalizeOrNull(tab.FilterName);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static string LocalizeOrNull(string key)
        {
            // Unlike Localize this has no try block and no fallback, and trims the result.
            if (string.IsNullOrEmpty(key)) return null;
            string text = TPCI.Localization.LocalizationManager.Instance?.GetString(key);
            if (string.IsNullOrWhiteSpace(text) || text.Contains(StringTable.a())) return null;
            return text.Trim();
        }

        /// <summary>
        /// Returns true when a popup consumed the input. The first call after the popup disappears
        /// repeats the current item before normal handling resumes.
        /// </summary>
        private bool HandlePopup()
        {
            AnimatedSetActive popup = GetOpenPopup();
            if (popup == null)
            {
                if (_popupOpen)
                {
                    _popupOpen = false;
                    _activePopup = null;
                    AnnounceCurrent(true);
                }
                return false;
            }

            // A newly shown or switched popup rebuilds its item list.
            if (!_popupOpen || !ReferenceEquals(_activePopup, popup))
            {
                OpenPopup(popup);
            }

            // Escape, or Backspace outside a text field, hides the popup; failures are ignored and
            // the input still counts as consumed.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTypingInInputField()))
            {
                try
                {
                    popup.Hide();
                }
                catch
                {
                }
                return true;
            }

            _popupNavigator?.ResetPosition();
            return true;
        }

        private AnimatedSetActive GetOpenPopup()
        {
            // The primary popup is checked first when both are shown.
            if (_primaryPopup != null && _primaryPopup.gameObject.activeInHierarchy) return _primaryPopup;
            if (_secondaryPopup != null && _secondaryPopup.gameObject.activeInHierarchy) return _secondaryPopup;
            return null;
        }

        private void OpenPopup(AnimatedSetActive popup)
        {
            _popupOpen = true;
            _activePopup = popup;
            if (_popupNavigator == null)
            {
                // The navigator is created once, while its items are rebuilt on every opening.
                _popupNavigator = new GridNavigator(_screenManager.Speech) { AllowTab = false, GroupName = StringTable.lA() };
            }
            // Keeps only active, interactable toggles and buttons, in reading order.
            List<Selectable> items = popup.GetComponentsInChildren<Selectable>(false)
                .Where(selectable => (selectable is Toggle || selectable is Button) && selectable.isActiveAndEnabled && selectable.IsInteractable())
                .OrderBy(selectable => GetLayoutKey(selectable.transform))
                .ToList();
            _popupNavigator.SetItems(items, null);
            Speak(ReferenceEquals(popup, _secondaryPopup) ? StringTable.la() : StringTable.Kn(), true);
            _popupNavigator.MoveHorizontal(true, false);
        }

        private static AnimatedSetActive GetPopupField(object owner, string fieldName)
        {
            if (owner == null) return null;
            try
            {
                // Looks the field up on the runtime type of the owner; a missing field or failure
                // gives null.
                return AccessTools.Field(owner.GetType(), fieldName)?.GetValue(owner) as AnimatedSetActive;
            }
            catch
            {
                return null;
            }
        }

        private void RegisterFocusHandler()
        {
            // Subscribes once for the lifetime of this object.
            if (_focusHandlerRegistered) return;
            FtueState.FocusedElementChanged += OnFocusedElementChanged;
            _focusHandlerRegistered = true;
        }

        private void OnFocusedElementChanged()
        {
            // Focus changes are recorded only while registered with a live controller.
            if (!_registered || _controller == null) return;
            _lastFocusedElement = FtueState.FocusedElement;
        }

        /// <summary>
        /// Lets Backspace edit text instead of closing the editor or a popup.
        /// </summary>
        private static bool IsTypingInInputField()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null) return false;
            return selected.GetComponent<InputField>() != null || selected.GetComponent<TMP_InputField>() != null;
        }

        /// <summary>
        /// Turns any exception from the getter into null, so callers can chain a fallback with ??.
        /// </summary>
        private static T TryGet<T>(Func<T> getter) where T : class
        {
            try
            {
                return getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>Reading-order key: rows top to bottom, then left to right.</summary>
        private static float GetLayoutKey(Transform transform)
        {
            // Y is negated and weighted by 10000, so a higher row sorts first; for example, (x 50,
            // y 200) gives -1999950, ahead of (x 10, y 100) at -999990. Rows separate cleanly only
            // while x differences stay below 10000 times the y difference.
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }

        /// <summary>
        /// These reflected fields are resolved once at type initialisation and are null if not
        /// found, which CompleteFtueDrop tolerates.
        /// </summary>
        private static readonly FieldInfo s_dropCallbackField = AccessTools.Field(typeof(DeckEditorCardDropTarget), StringTable.lB());

        private static readonly FieldInfo s_dropPendingField = AccessTools.Field(typeof(DeckEditorCardDropTarget), StringTable.lb());

        private static readonly FieldInfo s_dropOriginalParentField = AccessTools.Field(typeof(DeckEditorCardDropTarget), StringTable.lC());

        private void OnCardScrolled(CardStubParts stub)
        {
            // Clicks the scrolled-to stub's button when it has one; otherwise the same text as
            // InspectCard's deck failure is spoken.
            if (stub != null && stub.CardButton != null)
            {
                stub.CardButton.onClick.Invoke();
                return;
            }
            Speak(StringTable.Lw(), true);
        }

        /// <summary>
        /// CycleSection lists the order explicitly, so these numeric values do not decide the Tab
        /// order.
        /// </summary>
        private enum Section
        {
            Actions = 0,
            Filters = 1,
            DeckCards = 2,
            CollectionCards = 3,
        }

        /// <summary>
        /// Names which list a card operation reads from, separate from Section so filters and
        /// actions cannot be passed.
        /// </summary>
        private enum CardSource
        {
            Deck = 0,
            Collection = 1,
        }
    }
}
