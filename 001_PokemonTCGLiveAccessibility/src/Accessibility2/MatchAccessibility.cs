/*
 * Adds keyboard control and spoken feedback to a card match. ApplyPatches installs static Harmony
 * postfixes on MatchManager, AttackOverlay and CoinFlipOverlay, and each postfix forwards to the
 * single instance held in a static field. When a match starts, the instance binds to the
 * MatchManager and is pushed onto, or resumed on, the ScreenManager. It also subscribes to
 * selection-state changes and to the local hand's add and remove events. Reset then reads the
 * keyboard and dispatches by FocusMode: slot browsing, an option list, card inspection, or an
 * untargeted play. Hand cards are played through a targeting step that keeps re-resolving its
 * receiver from the current slot and card until Enter arms it or Backspace cancels it. Attachment
 * distribution menus, reported through OnDistributionMenuOpened, change how the hand slot, Enter
 * and receiver resolution behave until Reset finds the menu closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using RainierClientSDK;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using UnityEngine;
using UnityEngine.UI;
using SlotKind = Accessibility.CardDisplayHelpers.SlotKind;

namespace Accessibility2
{
    /// <summary>
    /// In-match screen reader: speaks phase changes, coin flips and hand changes, lets the player browse
    /// board slots with letter keys and arrows, inspect cards, open attack/ability/retreat options,
    /// place or attach cards from the hand, distribute attachments and end the turn.
    /// </summary>
    internal sealed class MatchAccessibility : INamedTarget
    {
        /// <summary>
        /// Player ID used to match selection callbacks and to look up the local side of the board
        /// and the local hand. Every Self slot and every board position built here resolves through
        /// it.
        /// </summary>
        private const PlayerID LocalPlayer = (PlayerID)0;

        /// <summary>
        /// Instance that all static postfixes forward to. The constructor sets it, so the most
        /// recently built MatchAccessibility receives the calls, and every postfix returns early
        /// while it is null.
        /// </summary>
        private static MatchAccessibility instance;
        /// <summary>
        /// Reflection handle for the distribution menu's message bar field. It is looked up on
        /// first use in GetMessageBar and reused afterwards.
        /// </summary>
        private static FieldInfo messageBarField;
        /// <summary>
        /// Reflection handle for the distribution menu's non-public hand controller field. It is
        /// looked up once in GetDistributionHand and reused afterwards.
        /// </summary>
        private static FieldInfo handControllerField;

        /// <summary>
        /// Owner of the Speech object that receives every announcement, and the stack this target
        /// is pushed onto, resumed on and removed from.
        /// </summary>
        private readonly ScreenManager screens;
        /// <summary>
        /// Match bound by StartGame_Postfix and cleared by LoadEndBattleScreen_Postfix. Most
        /// handlers do nothing while it is null, and Reset removes this target from the stack when
        /// it finds it null.
        /// </summary>
        private MatchManager matchManager;
        /// <summary>
        /// True from match start until the end-battle screen. It gates SetState_Postfix and the
        /// hand refresh, and it stops StartGame_Postfix from pushing the target a second time.
        /// </summary>
        private bool active;
        /// <summary>
        /// Last match state recorded. SetState_Postfix uses it to drop repeated states, and
        /// Activate, Exit and the T key use it to build their phase text.
        /// </summary>
        private MatchManager.MatchState lastState;
        /// <summary>
        /// Selects which input handler Reset runs; Idle covers slot browsing and targeted
        /// placement.
        /// </summary>
        private FocusMode mode;

        // Card inspection state
        private Card3D inspectedCard;
        /// <summary>
        /// Snapshot of the inspected card's detail lines, taken when the overlay opens and not
        /// refreshed while it stays open.
        /// </summary>
        private List<string> inspectedLines;
        /// <summary>
        /// Index into inspectedLines; -1 stands for the card summary, which sits before the first
        /// line.
        /// </summary>
        private int inspectedLineIndex = -1;

        // Slot browsing state
        private SlotKind currentSlot;
        /// <summary>
        /// Cards of the current slot. It is null for damageable slots, which are only counted, so
        /// the arrow keys, number keys and Enter find no card there.
        /// </summary>
        private List<Card3D> slotCards;
        /// <summary>
        /// Position of the selected card in slotCards. RefreshSlotCards clamps it whenever the list
        /// changes.
        /// </summary>
        private int cardIndex;
        /// <summary>
        /// Detail line read last for the selected card; -1 means the card name, and every card
        /// change resets it to -1.
        /// </summary>
        private int detailIndex = -1;

        // Option menu state
        private bool lastOptionAvailable;
        /// <summary>
        /// Options of the card opened with Enter, built by BuildOptions and indexed by optionIndex.
        /// </summary>
        private List<MenuOption> options = new List<MenuOption>();
        private int optionIndex;

        // Placement state
        private readonly AutoPlacementTargetInitiator placementInitiator = new AutoPlacementTargetInitiator();
        /// <summary>
        /// Set once TryTargetCard succeeds for a hand or distribution card. It stays set until
        /// ConfirmPlacement, CancelPlacement or a distribution open or close clears it, and while
        /// it is set Reset keeps the receiver updated.
        /// </summary>
        private bool placing;
        private Card3D placingCard;
        /// <summary>
        /// Card waiting in Placement mode for Enter; only cards with no board positions and no
        /// attachable entities, but with usable actions, end up here.
        /// </summary>
        private Card3D pendingPlacementCard;

        /// <summary>
        /// Mirrors the local player's selection state from the match callback. While it is true,
        /// Enter and E refuse to act.
        /// </summary>
        private bool selectionActive;
        /// <summary>
        /// Match the selection callback was added to, so that a second StartGame on the same match
        /// does not register it twice.
        /// </summary>
        private MatchManager callbackMatchManager;
        /// <summary>
        /// Hand whose OnCardAdded and OnCardRemoved events are currently subscribed; it is replaced
        /// or cleared through AttachHandEvents and DetachHandEvents.
        /// </summary>
        private HandController watchedHand;

        // Attachment distribution state
        private AttachmentDistributionSelectionMenu distributionMenu;
        /// <summary>
        /// Distribution source whose hand cards had not appeared yet. While it is set, Reset polls
        /// PollPendingDistribution instead of reading keys.
        /// </summary>
        private Card3D pendingDistributionCard;
        /// <summary>
        /// Number of polls made for pendingDistributionCard; the polling gives up at 10.
        /// </summary>
        private int distributionPollTicks;

        /// <summary>
        /// Entity ID of the tutorial card announced last, so the same card is not announced again
        /// on every Reset. Activate, Focus and a missing tutorial card reset it.
        /// </summary>
        private string lastFocusedEntityId = StringTable.R();
        /// <summary>
        /// Edge flag that lets the message bar be read once each time the done button becomes
        /// visible, not on every call.
        /// </summary>
        private bool messageBarDoneVisible;
        /// <summary>
        /// Set by Tab while the done button is visible. Enter then presses the done button, and any
        /// other key clears the flag.
        /// </summary>
        private bool doneButtonFocused;

        public string Name => StringTable.Gt();

        public MatchAccessibility(ScreenManager screens)
        {
            this.screens = screens;
            instance = this;
        }

        /// <summary>
        /// Creates the instance, whose constructor stores it in the static field, then installs
        /// five postfixes, each found by a method name read from StringTable. The first target is
        /// required: if it is missing, an error is logged and the other four patches are not
        /// installed. Each of the other four only logs a warning when its target is missing and is
        /// skipped on its own.
        /// </summary>
        public static void ApplyPatches(Harmony harmony, ScreenManager screens)
        {
            new MatchAccessibility(screens);

            MethodInfo matchTarget = AccessTools.Method(typeof(MatchManager), StringTable.GU());
            if (matchTarget == null)
            {
                FileLogger.LogError(StringTable.Gu());
                return;
            }
            harmony.Patch(matchTarget, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchAccessibility), StringTable.GV())));

            MethodInfo matchTarget2 = AccessTools.Method(typeof(MatchManager), StringTable.Gv());
            if (matchTarget2 != null)
            {
                harmony.Patch(matchTarget2, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchAccessibility), StringTable.GW())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.Gw());
            }

            MethodInfo matchTarget3 = AccessTools.Method(typeof(MatchManager), StringTable.GX());
            if (matchTarget3 != null)
            {
                harmony.Patch(matchTarget3, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchAccessibility), StringTable.Gx())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.GY());
            }

            MethodInfo overlayTarget = AccessTools.Method(typeof(AttackOverlay), StringTable.Gy());
            if (overlayTarget != null)
            {
                harmony.Patch(overlayTarget, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchAccessibility), StringTable.GZ())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.Gz());
            }

            MethodInfo coinTarget = AccessTools.Method(typeof(CoinFlipOverlay), StringTable.gA());
            if (coinTarget != null)
            {
                harmony.Patch(coinTarget, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchAccessibility), StringTable.ga())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.gB());
            }

            FileLogger.Log(StringTable.gb());
        }

        /// <summary>
        /// Receives the patched method's bool result and appends one of two StringTable texts to a
        /// prefix. The text goes to Speech.A with false.
        /// </summary>
        private static void FlipCoin_Postfix(bool __result)
        {
            if (instance == null)
            {
                return;
            }
            instance.screens.Speech.A(StringTable.gC() + (__result ? StringTable.gD() : StringTable.gc()), false);
        }

        /// <summary>
        /// Runs after an attack overlay fills its options. It re-announces only when all of these
        /// hold: the option menu is open, the overlay belongs to the bound match, optionIndex is in
        /// range, and CanActivate now differs from lastOptionAvailable. Example: option 2 was
        /// announced as unavailable, a refresh makes its button interactable, true differs from
        /// false, so it is announced again. AnnounceOption then stores true, so a later refresh
        /// with no change stays silent.
        /// </summary>
        private static void PopulateOptions_Postfix(AttackOverlay __instance)
        {
            MatchAccessibility self = instance;
            if (self == null || self.mode != FocusMode.OptionMenu)
            {
                return;
            }
            if (self.matchManager == null || !ReferenceEquals(__instance, self.matchManager.attackOverlay))
            {
                return;
            }
            if (self.optionIndex < 0 || self.optionIndex >= self.options.Count)
            {
                return;
            }
            if (self.options[self.optionIndex].CanActivate() == self.lastOptionAvailable)
            {
                return;
            }
            self.AnnounceOption(self.optionIndex, true);
        }

        /// <summary>
        /// Binds the match and its current state, then registers the selection callback and the
        /// hand events; both helpers skip work when nothing changed. Only the first start while
        /// inactive shows this target: it is resumed if a DialogueReader is on top, and pushed
        /// otherwise. Later starts only rebind.
        /// </summary>
        private static void StartGame_Postfix(MatchManager __instance)
        {
            if (instance == null)
            {
                return;
            }
            instance.matchManager = __instance;
            instance.lastState = __instance.currentState;
            FileLogger.Log(string.Format(StringTable.gd(), FtueState.FtueIsRunning, FtueState.HasSecondaryTargeting(__instance)));
            instance.RegisterSelectionCallback(__instance);
            instance.AttachHandEvents(__instance);
            if (!instance.active)
            {
                instance.active = true;
                if (instance.screens.Active is DialogueReader)
                {
                    instance.screens.Resume(instance);
                    return;
                }
                instance.screens.Push(instance);
            }
        }

        /// <summary>
        /// Returns early for the match already registered. For a new match it resets
        /// selectionActive, because the previous match's state does not apply. A failing
        /// registration is logged, and callbackMatchManager stays set, so it is not retried for
        /// that match.
        /// </summary>
        private void RegisterSelectionCallback(MatchManager match)
        {
            if (callbackMatchManager == match)
            {
                return;
            }
            callbackMatchManager = match;
            selectionActive = false;
            try
            {
                match.AddSelectionStateChangedCallback(OnSelectionStateChanged);
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gE() + e.Message);
            }
        }

        /// <summary>
        /// Selection changes of other players are ignored; only the local player's state blocks
        /// Enter and E.
        /// </summary>
        private void OnSelectionStateChanged(PlayerID player, bool selecting)
        {
            if (player == LocalPlayer)
            {
                selectionActive = selecting;
            }
        }

        /// <summary>
        /// Looks up the local hand and swaps subscriptions only when the hand object changed. If
        /// the lookup throws, hand stays null, so any old subscriptions are removed and none are
        /// added.
        /// </summary>
        private void AttachHandEvents(MatchManager match)
        {
            HandController hand = null;
            try
            {
                hand = match.board?.GetPlayer(LocalPlayer)?.hand;
            }
            catch (Exception e)
            {
                FileLogger.LogWarning(StringTable.ge() + e.Message);
            }
            if (ReferenceEquals(hand, watchedHand))
            {
                return;
            }
            DetachHandEvents();
            watchedHand = hand;
            if (watchedHand != null)
            {
                try
                {
                    watchedHand.OnCardAdded += OnHandCardAdded;
                    watchedHand.OnCardRemoved += OnHandCardRemoved;
                }
                catch (Exception e)
                {
                    FileLogger.LogError(StringTable.gF() + e.Message);
                }
            }
        }

        /// <summary>
        /// Exceptions while unsubscribing are swallowed, and watchedHand is cleared either way, so
        /// a later AttachHandEvents starts clean.
        /// </summary>
        private void DetachHandEvents()
        {
            if (watchedHand == null)
            {
                return;
            }
            try
            {
                watchedHand.OnCardAdded -= OnHandCardAdded;
                watchedHand.OnCardRemoved -= OnHandCardRemoved;
            }
            catch
            {
            }
            watchedHand = null;
        }

        /// <summary>
        /// Takes the card name from the localized data row and falls back to cardInfo.cardName. If
        /// both are empty, a generic StringTable text is used instead of a prefixed name. If the
        /// player is browsing the own hand, the list is refreshed so that indices match the new
        /// hand.
        /// </summary>
        private void OnHandCardAdded(Card3D card)
        {
            try
            {
                if (card != null)
                {
                    string name = card.cardDataRow?.LocalizedCardName;
                    if (string.IsNullOrEmpty(name))
                    {
                        name = card.cardInfo?.cardName;
                    }
                    screens.Speech.A(string.IsNullOrEmpty(name) ? StringTable.gG() : StringTable.gf() + name, false);
                }
                if (active && currentSlot == SlotKind.SelfHand)
                {
                    RefreshSlotCards();
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gg() + e.Message);
            }
        }

        /// <summary>
        /// Removals are not announced; the hand list is only refreshed so that cardIndex stays
        /// inside it.
        /// </summary>
        private void OnHandCardRemoved(Card3D card)
        {
            try
            {
                if (active && currentSlot == SlotKind.SelfHand)
                {
                    RefreshSlotCards();
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gH() + e.Message);
            }
        }

        /// <summary>
        /// Ignores calls for other MatchManager instances and repeats of the recorded state. A
        /// state without an announcement is still stored in lastState, so a later return to an
        /// announced state is spoken.
        /// </summary>
        private static void SetState_Postfix(MatchManager __instance, MatchManager.MatchState newState)
        {
            if (instance == null || !instance.active || instance.matchManager != __instance)
            {
                return;
            }
            if (newState == instance.lastState)
            {
                return;
            }
            instance.lastState = newState;
            string announcement = GetPhaseAnnouncement(newState);
            if (announcement != null)
            {
                instance.screens.Speech.A(announcement, false);
            }
        }

        /// <summary>
        /// Order matters here: the text is spoken while the target is still registered, then the
        /// target is deactivated, removed from the stack and unhooked from the hand. The match is
        /// cleared last so that Reset stops acting on it.
        /// </summary>
        private static void LoadEndBattleScreen_Postfix(MatchManager __instance)
        {
            if (instance == null || instance.matchManager != __instance || !instance.active)
            {
                return;
            }
            instance.screens.Speech.A(StringTable.gh(), false);
            instance.active = false;
            instance.screens.Remove(instance);
            instance.DetachHandEvents();
            instance.matchManager = null;
        }

        /// <summary>
        /// Runs when the target is shown. It returns to Idle, drops the placing flag and any
        /// untargeted card, and resets the tutorial focus ID so the focused card is announced
        /// again. The phase text is added only when the recorded state has one.
        /// </summary>
        public void Activate()
        {
            screens.SetPausedTitle(this, StringTable.Gt());
            mode = FocusMode.Idle;
            placing = false;
            pendingPlacementCard = null;
            lastFocusedEntityId = StringTable.R();
            string phase = GetPhaseAnnouncement(lastState);
            string text = phase == null ? StringTable.gi() : StringTable.gI() + phase;
            screens.Speech.A(text, false);
        }

        /// <summary>
        /// Clearing the focus ID makes the tutorial card be announced again, and the refresh
        /// re-reads the current slot after the player returns.
        /// </summary>
        public void Focus()
        {
            lastFocusedEntityId = StringTable.R();
            RefreshSlotCards();
        }

        public void Enter()
        {
        }

        /// <summary>
        /// Passes the phase text, or a fallback when the state has none, to Speech.A with true.
        /// </summary>
        public void Exit()
        {
            string phase = GetPhaseAnnouncement(lastState);
            screens.Speech.A(phase == null ? StringTable.Gt() : StringTable.gJ() + phase, true);
        }

        /// <summary>
        /// Diagnostic text listing the state, mode, slot, card index and detail index while a match
        /// is bound.
        /// </summary>
        public string GetDescription()
        {
            if (matchManager != null)
            {
                return string.Format(StringTable.gj(), lastState, mode, currentSlot, cardIndex, detailIndex);
            }
            return StringTable.gK();
        }

        /// <summary>
        /// Main input step. Without a match, the target deactivates and removes itself. A
        /// distribution menu that has closed is cleaned up before the focus check, so this happens
        /// even while the window is unfocused. Keys are read only while the window is focused. A
        /// pending distribution source replaces all key handling until it resolves or times out.
        /// After that, input goes to the handler for the current mode.
        /// </summary>
        public void Reset()
        {
            if (matchManager == null)
            {
                active = false;
                screens.Remove(this);
                return;
            }
            if (distributionMenu != null && !distributionMenu.isOpen)
            {
                OnDistributionMenuClosed();
            }
            if (!Application.isFocused)
            {
                return;
            }
            if (pendingDistributionCard != null)
            {
                PollPendingDistribution();
                return;
            }

            // Shift is read once per call; HandleBrowseInput uses it to pick opponent slots and
            // full detail reads.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (mode == FocusMode.CardBrowse)
            {
                HandleInspectionInput();
                return;
            }
            if (mode == FocusMode.OptionMenu)
            {
                HandleOptionMenuInput();
                return;
            }
            if (mode == FocusMode.Placement)
            {
                HandlePlacementInput();
                return;
            }

            // Tutorial focus is not announced while a targeted placement is in progress, so it
            // does not interrupt choosing a receiver.
            if (!placing)
            {
                AnnounceTutorialFocus();
            }
            HandleBrowseInput(shift);
            // The receiver is resolved after the keys are handled, so a slot or card picked in
            // this same call already counts for the placement.
            if (placing)
            {
                UpdatePlacementReceiver();
            }
        }

        /// <summary>
        /// Handles keys in priority order. Backspace or Escape first closes an open card overlay.
        /// Backspace then cancels a placement. Escape opens battle settings only when not placing
        /// and TryShow succeeds. The done button comes next, then slot letters, then navigation and
        /// Enter.
        /// </summary>
        private void HandleBrowseInput(bool shift)
        {
            if ((Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape)) && IsCardOverlayOpen())
            {
                CloseCardOverlay();
                return;
            }
            if (placing && Input.GetKeyDown(KeyCode.Backspace))
            {
                CancelPlacement();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape) && !placing && BattleSettingsNavigator.TryShow())
            {
                return;
            }

            // The message bar is read once on the change from hidden to visible; while the button
            // stays visible it is not read again.
            bool doneVisible = IsDoneButtonVisible();
            if (doneVisible)
            {
                if (!messageBarDoneVisible)
                {
                    messageBarDoneVisible = true;
                    ReadMessageBar();
                }
            }
            else
            {
                messageBarDoneVisible = false;
            }

            // Tab only focuses the done button and reports whether it can be clicked; it does not
            // press it.
            if (doneVisible && Input.GetKeyDown(KeyCode.Tab))
            {
                doneButtonFocused = true;
                screens.Speech.A(IsDoneButtonInteractable() ? StringTable.Fa() : StringTable.gk(), true);
                return;
            }
            // While the done button has focus, Enter presses it instead of acting on the selected
            // card.
            if (doneVisible && doneButtonFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                doneButtonFocused = false;
                PressDoneButton();
                return;
            }
            // Done focus is dropped when the button disappears, or when any key other than Tab is
            // pressed. The same key is still handled below, so a letter key both clears the focus
            // and selects a slot.
            if (!doneVisible)
            {
                doneButtonFocused = false;
            }
            else if (doneButtonFocused && Input.anyKeyDown && !Input.GetKeyDown(KeyCode.Tab))
            {
                doneButtonFocused = false;
            }

            // Each letter selects an own slot, or the opponent's slot with Shift. S has no
            // opponent variant.
            if (Input.GetKeyDown(KeyCode.A))
            {
                SelectSlot(shift ? SlotKind.OppActive : SlotKind.SelfActive);
                return;
            }
            if (Input.GetKeyDown(KeyCode.B))
            {
                SelectSlot(shift ? SlotKind.OppBench : SlotKind.SelfBench);
                return;
            }
            if (Input.GetKeyDown(KeyCode.C))
            {
                SelectSlot(shift ? SlotKind.OppHand : SlotKind.SelfHand);
                return;
            }
            if (Input.GetKeyDown(KeyCode.X))
            {
                SelectSlot(shift ? SlotKind.OppLivingArea : SlotKind.SelfLivingArea);
                return;
            }
            if (Input.GetKeyDown(KeyCode.D))
            {
                SelectSlot(shift ? SlotKind.OppDiscard : SlotKind.SelfDiscard);
                return;
            }
            if (Input.GetKeyDown(KeyCode.P))
            {
                SelectSlot(shift ? SlotKind.OppPrizes : SlotKind.SelfPrizes);
                return;
            }
            if (Input.GetKeyDown(KeyCode.S))
            {
                SelectSlot(SlotKind.SelfDeck);
                return;
            }
            if (Input.GetKeyDown(KeyCode.T))
            {
                AnnounceStatus();
                return;
            }
            if (Input.GetKeyDown(KeyCode.I))
            {
                ToggleCardInspection();
                return;
            }
            if (Input.GetKeyDown(KeyCode.E))
            {
                EndTurn();
                return;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                MoveCard(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                MoveCard(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                ReadDetail(1, shift);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                ReadDetail(-1, shift);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Home))
            {
                JumpToCard(0);
                return;
            }
            // int.MaxValue is the marker JumpToCard treats as "last card".
            if (Input.GetKeyDown(KeyCode.End))
            {
                JumpToCard(int.MaxValue);
                return;
            }
            // While placing, Enter confirms the receiver instead of opening the selected card.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (placing)
                {
                    ConfirmPlacement();
                    return;
                }
                ActivateFocusedCard();
                return;
            }
            // Digit keys 1 to 9 jump to indices 0 to 8. Example: pressing 3 calls JumpToCard(2),
            // the third card.
            for (int number = 1; number <= 9; number++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + (number - 1)) || Input.GetKeyDown(KeyCode.Keypad1 + (number - 1)))
                {
                    JumpToCard(number - 1);
                    return;
                }
            }
            // 0 jumps to the tenth card, index 9.
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0))
            {
                JumpToCard(9);
            }
        }

        /// <summary>
        /// Switches slot, resets the card and detail positions, and reads the first card or a
        /// count. While a ReparentCardMenu is open, the own hand slot is ignored entirely. Under
        /// any other distribution menu, the hand slot lists the distribution hand instead of the
        /// board hand.
        /// </summary>
        private void SelectSlot(SlotKind slot)
        {
            if (matchManager == null)
            {
                return;
            }
            if (distributionMenu is ReparentCardMenu && slot == SlotKind.SelfHand)
            {
                return;
            }
            currentSlot = slot;
            cardIndex = 0;
            detailIndex = -1;
            string label = CardDisplayHelpers.GetSlotLabel(slot);

            if (distributionMenu != null && slot == SlotKind.SelfHand)
            {
                slotCards = GetDistributionHandCards();
                if (slotCards.Count == 0)
                {
                    screens.Speech.A(StringTable.fS(), true);
                    return;
                }
                // The spoken count comes from CountDistributionHandCards, which counts all owned
                // cards, while slotCards holds only the targetable ones. The two numbers can
                // differ.
                screens.Speech.A(string.Format(StringTable.gL(), CountDistributionHandCards(), DescribeCard(0)), true);
                return;
            }

            // Damageable slots are only counted: slotCards becomes null, and a plural suffix is
            // chosen when the count is not 1.
            if (CardDisplayHelpers.IsDamageableSlot(slot))
            {
                slotCards = null;
                int count = CardDisplayHelpers.CountMatchEntities(slot);
                screens.Speech.A(string.Format(StringTable.gl(), label, count, count == 1 ? StringTable.R() : StringTable.CS()), true);
                return;
            }

            slotCards = CardDisplayHelpers.GetCardsInSlot(matchManager, slot);
            if (slotCards.Count == 0)
            {
                screens.Speech.A(label + StringTable.gM(), true);
                return;
            }
            screens.Speech.A(label + StringTable.m() + DescribeCard(0), true);
        }

        /// <summary>
        /// Builds the card summary, then adds a copy count for the own hand outside distribution
        /// when more than one copy exists, then the distribution suffix. The position is 1-based:
        /// index 0 of a 4-card slot is formatted with 1 and 4.
        /// </summary>
        private string DescribeCard(int index)
        {
            Card3D card = slotCards[index];
            string text = CardDisplayHelpers.GetCardSummary(card);
            if (currentSlot == SlotKind.SelfHand && distributionMenu == null)
            {
                int copies = CardDisplayHelpers.GetSlotCardCount(matchManager, card);
                if (copies > 1)
                {
                    text += string.Format(StringTable.gm(), copies);
                }
            }
            text += GetDistributionSuffix(card);
            return string.Format(StringTable.Gp(), text, index + 1, slotCards.Count);
        }

        /// <summary>
        /// Re-reads the current slot when a list is shown and the slot is not a damageable one.
        /// cardIndex is clamped to the new size: index 5 in a list that shrank to 3 cards becomes
        /// 2, and an empty list gives 0.
        /// </summary>
        private void RefreshSlotCards()
        {
            if (matchManager == null || slotCards == null || CardDisplayHelpers.IsDamageableSlot(currentSlot))
            {
                return;
            }
            slotCards = distributionMenu != null && currentSlot == SlotKind.SelfHand
                ? GetDistributionHandCards()
                : CardDisplayHelpers.GetCardsInSlot(matchManager, currentSlot);
            cardIndex = slotCards.Count == 0 ? 0 : Mathf.Clamp(cardIndex, 0, slotCards.Count - 1);
            detailIndex = -1;
        }

        /// <summary>
        /// Moves one card and clamps at the ends. At an end, next equals cardIndex and nothing is
        /// spoken: index 0 with delta -1 stays at 0 silently.
        /// </summary>
        private void MoveCard(int delta)
        {
            if (slotCards == null || slotCards.Count == 0)
            {
                return;
            }
            int next = Mathf.Clamp(cardIndex + delta, 0, slotCards.Count - 1);
            if (next == cardIndex)
            {
                return;
            }
            cardIndex = next;
            detailIndex = -1;
            screens.Speech.A(DescribeCard(cardIndex), true);
        }

        /// <summary>
        /// An index outside the list is reported and the position is kept. Example: pressing 0 in a
        /// 4-card slot targets index 9, which is out of range.
        /// </summary>
        private void JumpToCard(int index)
        {
            if (slotCards == null || slotCards.Count == 0)
            {
                screens.Speech.A(StringTable.gN(), true);
                return;
            }
            int target = index == int.MaxValue ? slotCards.Count - 1 : index;
            if (target < 0 || target >= slotCards.Count)
            {
                screens.Speech.A(StringTable.gn(), true);
                return;
            }
            cardIndex = target;
            detailIndex = -1;
            screens.Speech.A(DescribeCard(cardIndex), true);
        }

        private void ReadDetail(int direction, bool shift)
        {
            if (slotCards == null || cardIndex < 0 || cardIndex >= slotCards.Count)
            {
                screens.Speech.A(StringTable.gO(), true);
                return;
            }
            Card3D card = slotCards[cardIndex];
            List<string> lines = CardDisplayHelpers.GetCardDetailLines(card);

            if (shift && direction < 0)
            {
                screens.Speech.A(detailIndex < 0 || detailIndex >= lines.Count ? CardDisplayHelpers.GetCardDisplayName(card) : lines[detailIndex], true);
                return;
            }
            if (shift && direction > 0)
            {
                int start = detailIndex < 0 ? 0 : detailIndex;
                if (start >= lines.Count)
                {
                    screens.Speech.A(StringTable.go(), true);
                    return;
                }
                screens.Speech.A(string.Join(StringTable.m(), lines.Skip(start)), true);
                detailIndex = lines.Count - 1;
                return;
            }

            // Down moves forward one line. On the last line it repeats that line instead of
            // wrapping, and with no lines it says nothing.
            if (direction > 0)
            {
                if (detailIndex < lines.Count - 1)
                {
                    detailIndex++;
                    screens.Speech.A(lines[detailIndex], true);
                    return;
                }
                if (lines.Count > 0)
                {
                    detailIndex = lines.Count - 1;
                    screens.Speech.A(lines[detailIndex], true);
                }
                return;
            }

            // Up from the first line, or from the name, returns to the card name and sets
            // detailIndex to -1.
            if (detailIndex <= 0)
            {
                detailIndex = -1;
                screens.Speech.A(CardDisplayHelpers.GetCardDisplayName(card), true);
                return;
            }
            detailIndex--;
            screens.Speech.A(lines[detailIndex], true);
        }

        /// <summary>
        /// Combines the phase text (or a fallback), the announceable tutorial card if any, the
        /// prize counts for both sides, and the HP of the first card in each active slot. An empty
        /// active slot is left out.
        /// </summary>
        private void AnnounceStatus()
        {
            if (matchManager == null)
            {
                return;
            }
            string text = GetPhaseAnnouncement(lastState) ?? StringTable.Gt();
            Card3D focused = GetAnnounceableFocusedCard();
            if (focused != null)
            {
                text = text + StringTable.m() + DescribeFocusedCard(focused);
            }
            text = text
                + string.Format(StringTable.gP(), CardDisplayHelpers.CountMatchEntities(SlotKind.SelfPrizes))
                + string.Format(StringTable.gp(), CardDisplayHelpers.CountMatchEntities(SlotKind.OppPrizes));

            Card3D ownCard = CardDisplayHelpers.GetCardsInSlot(matchManager, SlotKind.SelfActive).FirstOrDefault();
            Card3D opponentCard = CardDisplayHelpers.GetCardsInSlot(matchManager, SlotKind.OppActive).FirstOrDefault();
            if (ownCard != null)
            {
                text = text + StringTable.gQ() + CardDisplayHelpers.GetCardHpLabel(ownCard) + StringTable.GI();
            }
            if (opponentCard != null)
            {
                text = text + StringTable.gq() + CardDisplayHelpers.GetCardHpLabel(opponentCard) + StringTable.GI();
            }
            screens.Speech.A(text, true);
        }

        /// <summary>
        /// Refuses in this order: not the local player's turn, a selection in progress, or a
        /// tutorial card the player should act on (which is named). Then the network match info
        /// must exist and accept UpdateEndTurn, and the sidebar button must not be disabled. Only
        /// then is MatchUserOperations.EndTurn called.
        /// </summary>
        private void EndTurn()
        {
            if (matchManager == null)
            {
                return;
            }
            if (!matchManager.IsMyTurn)
            {
                screens.Speech.A(StringTable.gR(), true);
                return;
            }
            if (selectionActive)
            {
                screens.Speech.A(StringTable.gr(), true);
                return;
            }
            Card3D focused = GetAnnounceableFocusedCard();
            if (focused != null)
            {
                screens.Speech.A(DescribeFocusedCard(focused) + StringTable.gS(), true);
                return;
            }
            MatchInfo matchInfo = NetworkMatchController.currentMatchInfo;
            if (matchInfo == null || !matchInfo.UpdateEndTurn() || IsEndTurnButtonDisabled())
            {
                screens.Speech.A(StringTable.gs(), true);
                return;
            }
            MatchUserOperations.EndTurn(StringTable.R(), false);
        }

        /// <summary>
        /// A missing button counts as not disabled, and an exception is logged and also returns
        /// false. Only a button found as disabled or non-interactable blocks ending the turn.
        /// </summary>
        private bool IsEndTurnButtonDisabled()
        {
            try
            {
                Transform endButton = matchManager?.MatchInfoSidebar?.EndTurnButton?.EndButtonTransform;
                Button button = endButton != null ? endButton.GetComponent<Button>() : null;
                return button != null && (!button.enabled || !button.interactable);
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gT() + e.Message);
                return false;
            }
        }

        private bool IsDoneButtonVisible()
        {
            return GetDoneButton() != null;
        }

        /// <summary>
        /// While a distribution menu is open, that menu's own message bar, read by reflection, is
        /// preferred. If it is missing or unreadable, the match's screen-space bar is used.
        /// </summary>
        private CentralMessageBar GetMessageBar()
        {
            if (distributionMenu != null)
            {
                try
                {
                    if (messageBarField == null)
                    {
                        messageBarField = AccessTools.Field(typeof(AttachmentDistributionSelectionMenu), StringTable.gt());
                    }
                    CentralMessageBar bar = messageBarField?.GetValue(distributionMenu) as CentralMessageBar;
                    if (bar != null)
                    {
                        return bar;
                    }
                }
                catch (Exception e)
                {
                    FileLogger.LogWarning(StringTable.gU() + e.Message);
                }
            }
            return matchManager?.MessageBarScreenSpace;
        }

        /// <summary>
        /// The text is trimmed, and a bar with no text after trimming is not spoken.
        /// </summary>
        private void ReadMessageBar()
        {
            string text = GetMessageBar()?.CurrText?.Trim() ?? StringTable.R();
            if (text.Length > 0)
            {
                screens.Speech.A(text, true);
            }
        }

        /// <summary>
        /// Returns the done button only while it is active in the hierarchy, so a non-null result
        /// means visible. Any exception yields null.
        /// </summary>
        private Button GetDoneButton()
        {
            try
            {
                Transform doneTransform = GetMessageBar()?.DoneButtonTransform;
                Button button = doneTransform != null ? doneTransform.GetComponent<Button>() : null;
                return button != null && button.gameObject.activeInHierarchy ? button : null;
            }
            catch
            {
                return null;
            }
        }

        private bool IsDoneButtonInteractable()
        {
            Button button = GetDoneButton();
            return button != null && button.IsInteractable();
        }

        /// <summary>
        /// Checks that the button exists and is interactable, then invokes its onClick listeners
        /// directly. An exception from a listener is logged.
        /// </summary>
        private void PressDoneButton()
        {
            Button button = GetDoneButton();
            if (button == null)
            {
                screens.Speech.A(StringTable.gu(), true);
                return;
            }
            if (!button.IsInteractable())
            {
                screens.Speech.A(StringTable.gk(), true);
                return;
            }
            try
            {
                button.onClick.Invoke();
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gV() + e.Message);
            }
        }

        /// <summary>
        /// True when any of the three card overlays of the bound match is open.
        /// </summary>
        private bool IsCardOverlayOpen()
        {
            MatchManager match = matchManager;
            if (match == null)
            {
                return false;
            }
            return (match.bigCardOverlay != null && match.bigCardOverlay.isOpen)
                || (match.stackCardOverlay != null && match.stackCardOverlay.isOpen)
                || (match.cardInspectionMenu != null && match.cardInspectionMenu.isOpen);
        }

        /// <summary>
        /// Closes at most one overlay per call, checking the big card overlay, then the stack
        /// overlay, then the inspection menu. The closing text is spoken even if Close threw.
        /// </summary>
        private void CloseCardOverlay()
        {
            MatchManager match = matchManager;
            if (match == null)
            {
                return;
            }
            BattleMenu menu;
            if (match.bigCardOverlay != null && match.bigCardOverlay.isOpen)
            {
                menu = match.bigCardOverlay;
            }
            else if (match.stackCardOverlay != null && match.stackCardOverlay.isOpen)
            {
                menu = match.stackCardOverlay;
            }
            else if (match.cardInspectionMenu != null && match.cardInspectionMenu.isOpen)
            {
                menu = match.cardInspectionMenu;
            }
            else
            {
                menu = null;
            }
            if (menu == null)
            {
                return;
            }
            try
            {
                menu.Close();
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.gv() + e.Message);
            }
            screens.Speech.A(StringTable.gW(), true);
        }

        /// <summary>
        /// Acts as a toggle. If an overlay is open, it is closed and the inspection state reset.
        /// Otherwise the selected card is clicked through its owner's OnCardClicked with true.
        /// CardBrowse mode is entered only if an overlay is open afterwards; if not, the failure is
        /// spoken and the mode stays Idle.
        /// </summary>
        private void ToggleCardInspection()
        {
            if (matchManager == null)
            {
                return;
            }
            if (IsCardOverlayOpen())
            {
                CloseCardOverlay();
                mode = FocusMode.Idle;
                inspectedCard = null;
                inspectedLines = null;
                return;
            }
            if (slotCards == null || cardIndex < 0 || cardIndex >= slotCards.Count)
            {
                return;
            }
            Card3D card = slotCards[cardIndex];
            if (card == null)
            {
                return;
            }
            if (card.owner is BaseCardOwner owner)
            {
                try
                {
                    owner.OnCardClicked(card, true);
                }
                catch (Exception e)
                {
                    FileLogger.LogError(StringTable.gw() + e.Message);
                }
            }
            if (!IsCardOverlayOpen())
            {
                screens.Speech.A(StringTable.gX(), true);
                return;
            }
            inspectedCard = card;
            inspectedLines = CardDisplayHelpers.GetCardDetailLines(card);
            inspectedLineIndex = -1;
            mode = FocusMode.CardBrowse;
            screens.Speech.A(StringTable.gx() + CardDisplayHelpers.GetCardSummary(card), true);
        }

        private void HandleInspectionInput()
        {
            if (!IsCardOverlayOpen())
            {
                mode = FocusMode.Idle;
                inspectedCard = null;
                inspectedLines = null;
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                MoveInspectedLine(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                MoveInspectedLine(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.I))
            {
                CloseInspection();
            }
        }

        /// <summary>
        /// Works like ReadDetail but over the snapshot lines, with the card summary in place of the
        /// name at -1. With no lines, every move repeats the summary.
        /// </summary>
        private void MoveInspectedLine(int direction)
        {
            List<string> lines = inspectedLines;
            if (lines == null || lines.Count == 0)
            {
                screens.Speech.A(CardDisplayHelpers.GetCardSummary(inspectedCard), true);
                return;
            }
            if (direction > 0)
            {
                if (inspectedLineIndex < lines.Count - 1)
                {
                    inspectedLineIndex++;
                    screens.Speech.A(lines[inspectedLineIndex], true);
                    return;
                }
                inspectedLineIndex = lines.Count - 1;
                screens.Speech.A(lines[inspectedLineIndex], true);
                return;
            }
            if (inspectedLineIndex <= 0)
            {
                inspectedLineIndex = -1;
                screens.Speech.A(CardDisplayHelpers.GetCardSummary(inspectedCard), true);
                return;
            }
            inspectedLineIndex--;
            screens.Speech.A(lines[inspectedLineIndex], true);
        }

        private void CloseInspection()
        {
            CloseCardOverlay();
            mode = FocusMode.Idle;
            inspectedCard = null;
            inspectedLines = null;
            inspectedLineIndex = -1;
        }

        /// <summary>
        /// Handles Enter on the selected card. A distribution menu takes precedence: a
        /// ReparentCardMenu picks an eligible source, and any other menu starts targeting the
        /// selected hand card. Otherwise the selection state, the tutorial filter, the hand
        /// placement path and the option menu are tried in that order.
        /// </summary>
        private void ActivateFocusedCard()
        {
            FileLogger.Log(string.Format(StringTable.gY(), currentSlot, cardIndex, slotCards?.Count ?? -1, selectionActive, placing, mode, distributionMenu != null));

            if (distributionMenu != null)
            {
                Card3D selected = slotCards != null && cardIndex >= 0 && cardIndex < slotCards.Count ? slotCards[cardIndex] : null;
                if (distributionMenu is ReparentCardMenu)
                {
                    if (IsEligibleForDistribution(selected))
                    {
                        SelectDistributionSource(selected);
                        return;
                    }
                    screens.Speech.A(selected != null ? CardDisplayHelpers.GetCardDisplayName(selected) + StringTable.gZ() : StringTable.gy(), true);
                    return;
                }
                if (selected != null)
                {
                    BeginDistributionTarget(selected);
                    return;
                }
                screens.Speech.A(StringTable.gz(), true);
                return;
            }

            if (selectionActive)
            {
                screens.Speech.A(StringTable.gr(), true);
                return;
            }

            // The slot is refreshed before reading the card, so the index points into the current
            // list; a clamped index can select a different card than the one last spoken.
            RefreshSlotCards();
            if (slotCards == null || cardIndex < 0 || cardIndex >= slotCards.Count)
            {
                screens.Speech.A(StringTable.HA(), true);
                return;
            }
            Card3D card = slotCards[cardIndex];
            if (card == null)
            {
                screens.Speech.A(StringTable.HA(), true);
                return;
            }

            // When the tutorial filter rejects the card, the tutorial card is named if it can be
            // announced, and a generic text is spoken otherwise. Diagnostic state is logged as
            // well.
            if (!PassesTutorialFilter(card))
            {
                Card3D announceable = GetAnnounceableFocusedCard();
                Card3D tutorialCard = GetTutorialFocusedCard();
                FileLogger.Log(string.Format(StringTable.Ha(), CardDisplayHelpers.GetCardDisplayName(card), tutorialCard != null ? CardDisplayHelpers.GetCardDisplayName(tutorialCard) : StringTable.K(), announceable != null, DescribeActionState(card)));
                screens.Speech.A(announceable != null ? DescribeFocusedCard(announceable) + StringTable.Hb() : StringTable.HB(), true);
                return;
            }

            // Setup phase allows playing from the hand even when CanPerformNewActions is false;
            // the battle slots still need it.
            bool canAct = matchManager != null && matchManager.CanPerformNewActions;
            bool canPlay = canAct || matchManager != null && matchManager.IsSetupPhase;
            if (currentSlot == SlotKind.SelfHand && canPlay)
            {
                BeginPlacement(card);
                return;
            }

            bool battleSlot = (currentSlot == SlotKind.SelfActive || currentSlot == SlotKind.SelfBench) && canAct;
            bool sharedWithActions = currentSlot == SlotKind.SelfDeck && canAct
                && card.cardInfo != null && card.cardInfo.activeUsableActions != null && card.cardInfo.activeUsableActions.Count > 0;
            // The overlay must be open on this card before BuildOptions, because the options are
            // read from it; when no option comes out, the overlay opened here is closed again.
            if (battleSlot || sharedWithActions)
            {
                ShowAttackOverlay(card);
            }

            options = BuildOptions(card);
            if (options.Count == 0)
            {
                FileLogger.Log(string.Format(StringTable.HC(), CardDisplayHelpers.GetCardDisplayName(card), currentSlot, battleSlot, canPlay, DescribeActionState(card)));
                if (battleSlot || sharedWithActions)
                {
                    CloseAttackOverlay();
                }
                screens.Speech.A(StringTable.Hc() + CardDisplayHelpers.GetCardDisplayName(card), true);
                return;
            }

            // Enters the option menu at the first option. The first announcement passes false, so
            // it follows the card-name text instead of replacing it.
            mode = FocusMode.OptionMenu;
            optionIndex = 0;
            screens.Speech.A(StringTable.HD() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.GI(), true);
            AnnounceOption(0, false);
        }

        /// <summary>
        /// An overlay already open on this card is left as it is. One open on another card is
        /// closed and reopened on this card. Failures are logged.
        /// </summary>
        private void ShowAttackOverlay(Card3D card)
        {
            try
            {
                AttackOverlay overlay = matchManager?.attackOverlay;
                if (overlay == null)
                {
                    return;
                }
                if (overlay.isOpen && overlay.currentCard != card)
                {
                    overlay.Close();
                }
                if (!overlay.isOpen)
                {
                    overlay.Show(card, null, true);
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.Hd() + e.Message);
            }
        }

        private void CloseAttackOverlay()
        {
            try
            {
                AttackOverlay overlay = matchManager?.attackOverlay;
                if (overlay != null && overlay.isOpen)
                {
                    overlay.Close();
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.HE() + e.Message);
            }
        }

        /// <summary>
        /// Unavailable options get a suffix; the position is 1-based, in the same format as
        /// DescribeCard.
        /// </summary>
        private string DescribeOption(int index)
        {
            MenuOption option = options[index];
            string label = option.CanActivate() ? option.Label : option.Label + StringTable.DV();
            return string.Format(StringTable.Gp(), label, index + 1, options.Count);
        }

        /// <summary>
        /// Stores the option's availability before announcing it; PopulateOptions_Postfix compares
        /// against this value later.
        /// </summary>
        private void AnnounceOption(int index, bool interrupt = true)
        {
            lastOptionAvailable = options[index].CanActivate();
            screens.Speech.A(DescribeOption(index), interrupt);
        }

        /// <summary>
        /// Arrows move through the options and do not wrap; each edge speaks its own text.
        /// Backspace or Escape leaves, closes the overlay and re-reads the card. Enter on an
        /// unavailable option only reports it. Otherwise it returns to Idle, runs the option, logs
        /// any exception and closes the overlay.
        /// </summary>
        private void HandleOptionMenuInput()
        {
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (optionIndex < options.Count - 1)
                {
                    optionIndex++;
                    AnnounceOption(optionIndex, true);
                    return;
                }
                screens.Speech.A(StringTable.He(), true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (optionIndex > 0)
                {
                    optionIndex--;
                    AnnounceOption(optionIndex, true);
                    return;
                }
                screens.Speech.A(StringTable.HF(), true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape))
            {
                mode = FocusMode.Idle;
                CloseAttackOverlay();
                if (slotCards != null && cardIndex >= 0 && cardIndex < slotCards.Count)
                {
                    screens.Speech.A(DescribeCard(cardIndex), true);
                }
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                MenuOption option = options[optionIndex];
                if (!option.CanActivate())
                {
                    screens.Speech.A(StringTable.Hf(), true);
                    return;
                }
                mode = FocusMode.Idle;
                try
                {
                    option.Activate();
                }
                catch (Exception e)
                {
                    FileLogger.LogError(StringTable.HG() + option.Label + StringTable.Hg() + e.Message);
                }
                CloseAttackOverlay();
            }
        }

        /// <summary>
        /// Returns no options in these cases: the card is hidden or has no info, the player cannot
        /// act, the card is not the player's own outside position code (PlayerPos)1, or the card
        /// sits at (PlayerPos)4, which GetSlotForCard maps to the hand slots. For codes 6, 5 and 1,
        /// the overlay must be open on this very card. Attacks come first, then abilities, then
        /// retreat, and this order sets the option numbers.
        /// </summary>
        private List<MenuOption> BuildOptions(Card3D card)
        {
            List<MenuOption> result = new List<MenuOption>();
            CardInfo info = card?.cardInfo;
            if (card == null || !card.IsPublic || info == null)
            {
                return result;
            }
            if (matchManager == null || !matchManager.CanPerformNewActions)
            {
                return result;
            }
            PlayerPos position = Board.GetPlayerPos(info.currentPos);
            bool sharedZone = position == (PlayerPos)1;
            if (!sharedZone && !info.isMyCard)
            {
                return result;
            }
            if (position == (PlayerPos)4)
            {
                return result;
            }
            if (position == (PlayerPos)6 || position == (PlayerPos)5 || sharedZone)
            {
                AttackOverlay overlay = matchManager.attackOverlay;
                if (overlay == null || !overlay.isOpen || overlay.currentCard != card)
                {
                    return result;
                }
                if (overlay.AttackOptions != null)
                {
                    foreach (AttackOption attack in overlay.AttackOptions)
                    {
                        AddActionOption(result, attack, StringTable.HH(), card);
                    }
                }
                if (overlay.AbilityOptions != null)
                {
                    foreach (AbilityOption ability in overlay.AbilityOptions)
                    {
                        AddActionOption(result, ability, StringTable.Hh(), card);
                    }
                }
                // Retreat is not offered for cards at position code (PlayerPos)1.
                RetreatOption retreat = sharedZone ? null : overlay.RetreatOption;
                if (retreat != null)
                {
                    // CanActivate is a delegate, evaluated again at each announcement and at
                    // Enter, so it follows the retreat button's current interactable state.
                    result.Add(new MenuOption
                    {
                        Label = StringTable.HI(),
                        CanActivate = () => IsOptionInteractable(retreat) && !IsBlockedByTutorial(card),
                        Activate = () => retreat.OnClick()
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Skips null options and options whose game object is inactive. The label is the kind,
        /// then the action name (the kind again when the name is empty), then the attack text when
        /// there is any.
        /// </summary>
        private void AddActionOption(List<MenuOption> target, CardActionOption option, string kind, Card3D card)
        {
            if (option == null)
            {
                return;
            }
            if (!option.gameObject.activeInHierarchy)
            {
                return;
            }
            MatchLogic.MatchAction action = option.MatchAction;
            string actionName = action != null && !string.IsNullOrEmpty(action.actionName) ? action.actionName : kind;
            string attackText = CardDisplayHelpers.GetAttackText(card, actionName);
            string label = kind + StringTable.Hi() + actionName;
            if (attackText.Length > 0)
            {
                label = label + StringTable.d() + attackText;
            }
            target.Add(new MenuOption
            {
                Label = label,
                CanActivate = () => IsOptionInteractable(option) && !IsBlockedByTutorial(card),
                Activate = () => option.OnClick()
            });
        }

        /// <summary>
        /// Blocks only the card the tutorial focuses, only while FtueState reports the arming
        /// indicator active, and only when none of the attack, ability or retreat focus indices is
        /// 0 or higher. Every other card is never blocked here.
        /// </summary>
        private bool IsBlockedByTutorial(Card3D card)
        {
            if (card == null || !ReferenceEquals(GetTutorialFocusedCard(), card))
            {
                return false;
            }
            if (!FtueState.ActionArmingIndicatorActive)
            {
                return false;
            }
            return card.attackFocused < 0 && card.abilityFocused < 0 && card.retreatFocused < 0;
        }

        /// <summary>
        /// True only when ButtonTransform carries a Button that is interactable; an exception or a
        /// missing Button gives false.
        /// </summary>
        private static bool IsOptionInteractable(CardActionOption option)
        {
            try
            {
                Transform buttonTransform = option?.ButtonTransform;
                Button button = buttonTransform != null ? buttonTransform.GetComponent<Button>() : null;
                return button != null && button.interactable;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses cards whose three lists are all empty. Prefers the hand's own Card3D found by
        /// entity ID, and logs when none is found or when it differs from the listed object. Cards
        /// with only usable actions wait in Placement mode for Enter. All others are targeted now
        /// and left in the placing state for ConfirmPlacement.
        /// </summary>
        private void BeginPlacement(Card3D card)
        {
            CardInfo info = card.cardInfo;
            if (info == null || matchManager == null)
            {
                screens.Speech.A(StringTable.HJ(), true);
                return;
            }
            if (info.placeableBoardPos.Count == 0 && info.attachableEntities.Count == 0 && info.activeUsableActions.Count == 0)
            {
                FileLogger.Log(StringTable.Hj() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.HK() + DescribeActionState(card));
                screens.Speech.A(StringTable.Hk() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.HL(), true);
                return;
            }

            Card3D handCard = FindHandCard(info.entityID);
            Card3D target = handCard ?? card;
            if (handCard == null)
            {
                FileLogger.Log(StringTable.Hl() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.HM() + info.entityID + StringTable.Hm());
            }
            else if (!ReferenceEquals(handCard, card))
            {
                FileLogger.Log(StringTable.Hl() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.HN());
            }

            if (info.placeableBoardPos.Count == 0 && info.attachableEntities.Count == 0)
            {
                FileLogger.Log(string.Format(StringTable.Hn(), CardDisplayHelpers.GetCardDisplayName(target), info.activeUsableActions.Count));
                pendingPlacementCard = target;
                mode = FocusMode.Placement;
                screens.Speech.A(StringTable.HO() + CardDisplayHelpers.GetCardDisplayName(target) + StringTable.BL(), true);
                return;
            }

            // The idle placement context is applied and old arming cleared before targeting; only
            // when TryTargetCard succeeds does the card enter the placing state.
            matchManager.ApplyIdleStatePlacementContext();
            placementInitiator.DisarmPlacement();
            if (!matchManager.TargetingHandler.TryTargetCard(target, placementInitiator, false))
            {
                FileLogger.Log(string.Format(StringTable.Ho(), CardDisplayHelpers.GetCardDisplayName(target), matchManager.TargetingHandler.GetTargetabilityStatus(target), handCard != null, DescribeActionState(target)));
                screens.Speech.A(StringTable.HP() + CardDisplayHelpers.GetCardDisplayName(target) + StringTable.Hp(), true);
                return;
            }
            placing = true;
            placingCard = target;
            screens.Speech.A(StringTable.HQ() + CardDisplayHelpers.GetCardDisplayName(target), true);
        }

        /// <summary>
        /// Plays a card that has no board position and no attachment target, using the owner of
        /// board position (PlayerPos)9 as receiver. The receiver is set before targeting and the
        /// placement is armed right after, so no placing state is left behind.
        /// </summary>
        private void PlayWithoutTarget(Card3D card)
        {
            mode = FocusMode.Idle;
            if (matchManager == null)
            {
                return;
            }
            ICardPlacementReceiver receiver = GetPlayReceiver();
            if (receiver == null)
            {
                FileLogger.Log(StringTable.Hq() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.dr());
                screens.Speech.A(StringTable.HP() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.Hp(), true);
                return;
            }
            matchManager.ApplyIdleStatePlacementContext();
            placementInitiator.DisarmPlacement();
            placementInitiator.SetReceiver(receiver);
            if (!matchManager.TargetingHandler.TryTargetCard(card, placementInitiator, false))
            {
                FileLogger.Log(string.Format(StringTable.HR(), CardDisplayHelpers.GetCardDisplayName(card), matchManager.TargetingHandler.GetTargetabilityStatus(card), DescribeActionState(card)));
                screens.Speech.A(StringTable.HP() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.Hp(), true);
                return;
            }
            placementInitiator.ArmPlacement();
            FileLogger.Log(StringTable.Hr());
        }

        /// <summary>
        /// Enter takes the pending card and clears it before PlayWithoutTarget runs, so a failed
        /// play does not leave it pending; without a card it just returns to Idle. Backspace or
        /// Escape drop the card and re-read the selected card.
        /// </summary>
        private void HandlePlacementInput()
        {
            if (matchManager == null)
            {
                mode = FocusMode.Idle;
                pendingPlacementCard = null;
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Card3D card = pendingPlacementCard;
                pendingPlacementCard = null;
                if (card != null)
                {
                    PlayWithoutTarget(card);
                    return;
                }
                mode = FocusMode.Idle;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape))
            {
                pendingPlacementCard = null;
                mode = FocusMode.Idle;
                if (slotCards != null && cardIndex >= 0 && cardIndex < slotCards.Count)
                {
                    screens.Speech.A(DescribeCard(cardIndex), true);
                }
            }
        }

        /// <summary>
        /// Picks a receiver in priority order. Under a distribution menu, the selected card must be
        /// one of that menu's valid receivers. Otherwise it tries the selected card when
        /// placingCard's attachableEntities holds its entityID, then the owner of the current
        /// slot's board position when that position is placeable. Last, when the card has usable
        /// actions, it uses the owner of (PlayerPos)9. The description is only logged on confirm.
        /// </summary>
        private (ICardPlacementReceiver receiver, string description) ResolvePlacementReceiver()
        {
            if (placingCard == null || matchManager == null)
            {
                return (null, StringTable.R());
            }

            if (distributionMenu != null)
            {
                Card3D selected = slotCards != null && cardIndex >= 0 && cardIndex < slotCards.Count ? slotCards[cardIndex] : null;
                ICardPlacementReceiver candidate = selected;
                if (candidate != null && IsValidDistributionReceiver(selected))
                {
                    return (candidate, StringTable.HS() + CardDisplayHelpers.GetCardDisplayName(selected));
                }
                return (null, StringTable.R());
            }

            CardInfo info = placingCard.cardInfo;
            if (info == null)
            {
                return (null, StringTable.R());
            }

            // An attachment match wins over a board position, so selecting a card in a slot that
            // is also a placeable position attaches to that card.
            if (info.attachableEntities.Count > 0)
            {
                Card3D selected = slotCards != null && cardIndex >= 0 && cardIndex < slotCards.Count ? slotCards[cardIndex] : null;
                if (selected != null && info.attachableEntities.Contains(selected.entityID))
                {
                    ICardPlacementReceiver candidate = selected;
                    if (candidate != null)
                    {
                        return (candidate, (info.isPokemon ? StringTable.Hs() : StringTable.HS()) + CardDisplayHelpers.GetCardDisplayName(selected));
                    }
                }
            }

            // Only the three slots GetBoardPosForSlot maps can yield a position; any other slot
            // skips this branch.
            if (info.placeableBoardPos.Count > 0)
            {
                MatchLogic.BoardPos? position = GetBoardPosForSlot(currentSlot);
                if (position.HasValue && info.placeableBoardPos.Contains(position.Value))
                {
                    ICardPlacementReceiver owner = matchManager.GetOwnerForBoardPos(position.Value) as ICardPlacementReceiver;
                    if (owner != null)
                    {
                        return (owner, StringTable.HT() + CardDisplayHelpers.GetCardDisplayName(placingCard) + StringTable.Ht() + CardDisplayHelpers.GetSlotLabel(currentSlot));
                    }
                }
            }

            // Used no matter what is selected, so such a card always gets a receiver once the
            // first branches fail.
            if (info.activeUsableActions.Count > 0)
            {
                ICardPlacementReceiver owner = matchManager.GetOwnerForBoardPos(Board.GetBoardPos((PlayerPos)9, LocalPlayer)) as ICardPlacementReceiver;
                if (owner != null)
                {
                    return (owner, StringTable.HT() + CardDisplayHelpers.GetCardDisplayName(placingCard));
                }
            }

            return (null, StringTable.R());
        }

        /// <summary>
        /// Runs on every Reset while placing and passes even a null receiver, so the initiator
        /// never keeps one that no longer matches the selection.
        /// </summary>
        private void UpdatePlacementReceiver()
        {
            placementInitiator.SetReceiver(ResolvePlacementReceiver().receiver);
        }

        /// <summary>
        /// Without a receiver it speaks a text and stays in the placing state so the player can
        /// pick again. Otherwise it sets the receiver, arms it and leaves the placing state; the
        /// game carries out the placement.
        /// </summary>
        private void ConfirmPlacement()
        {
            if (!placing || placingCard == null || matchManager == null)
            {
                return;
            }
            var (receiver, description) = ResolvePlacementReceiver();
            if (receiver == null)
            {
                screens.Speech.A(StringTable.HU(), true);
                return;
            }
            placementInitiator.SetReceiver(receiver);
            placementInitiator.ArmPlacement();
            placing = false;
            placingCard = null;
            FileLogger.Log(StringTable.Hu() + description);
        }

        /// <summary>
        /// Clears the game-side target, disarms the initiator and names the cancelled card, or
        /// speaks a generic text when none was stored.
        /// </summary>
        private void CancelPlacement()
        {
            try
            {
                matchManager?.TargetingHandler.ClearTarget(false, false);
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.HV() + e.Message);
            }
            placementInitiator.DisarmPlacement();
            Card3D card = placingCard;
            placing = false;
            placingCard = null;
            screens.Speech.A(card != null ? StringTable.HW() + CardDisplayHelpers.GetCardDisplayName(card) : StringTable.Hv(), true);
        }

        /// <summary>
        /// Public entry point for a distribution menu that has opened. It drops the local placing
        /// flags so a targeted placement does not carry into the menu, and speaks the menu's
        /// message unless it is blank or whitespace.
        /// </summary>
        public static void OnDistributionMenuOpened(AttachmentDistributionSelectionMenu menu, string message)
        {
            if (instance == null || menu == null)
            {
                return;
            }
            instance.distributionMenu = menu;
            instance.placing = false;
            instance.placingCard = null;
            if (!string.IsNullOrWhiteSpace(message))
            {
                instance.screens.Speech.A(message, true);
            }
            FileLogger.Log(StringTable.Hw());
        }

        /// <summary>
        /// Called from Reset once the menu reports closed. The game target is cleared and the
        /// initiator disarmed only when placing is still set.
        /// </summary>
        private void OnDistributionMenuClosed()
        {
            distributionMenu = null;
            pendingDistributionCard = null;
            if (placing)
            {
                try
                {
                    matchManager?.TargetingHandler.ClearTarget(false, false);
                }
                catch
                {
                }
                placementInitiator.DisarmPlacement();
                placing = false;
                placingCard = null;
            }
        }

        /// <summary>
        /// Refreshes the placement context, disarms, and targets a distribution hand card. On
        /// success it enters the placing state, so the next Enter resolves a receiver through the
        /// distribution branch of ResolvePlacementReceiver.
        /// </summary>
        private void BeginDistributionTarget(Card3D card)
        {
            if (distributionMenu == null || matchManager == null || card == null)
            {
                return;
            }
            try
            {
                matchManager.TargetingHandler.RefreshPlacementContext();
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.HX() + e.Message);
            }
            placementInitiator.DisarmPlacement();
            if (!matchManager.TargetingHandler.TryTargetCard(card, placementInitiator, false))
            {
                screens.Speech.A(StringTable.Hx() + CardDisplayHelpers.GetCardDisplayName(card), true);
                return;
            }
            placing = true;
            placingCard = card;
            screens.Speech.A(StringTable.HQ() + CardDisplayHelpers.GetCardDisplayName(card), true);
        }

        /// <summary>
        /// Compares by reference against the menu's valid receivers for placingCard; an exception
        /// counts as not valid.
        /// </summary>
        private bool IsValidDistributionReceiver(Card3D card)
        {
            if (distributionMenu == null || placingCard == null || card == null)
            {
                return false;
            }
            try
            {
                return distributionMenu.ValidPlacementReceivers(placingCard).Any(receiver => ReferenceEquals(receiver, card));
            }
            catch
            {
                return false;
            }
        }

        private HandController GetDistributionHand()
        {
            if (distributionMenu == null)
            {
                return null;
            }
            try
            {
                if (handControllerField == null)
                {
                    handControllerField = typeof(AttachmentDistributionSelectionMenu).GetField(StringTable.HY(), BindingFlags.Instance | BindingFlags.NonPublic);
                }
                return handControllerField?.GetValue(distributionMenu) as HandController;
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.Hy() + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns only the non-null targetable cards. Any failure gives an empty list, so callers
        /// see "no cards" rather than an error.
        /// </summary>
        private List<Card3D> GetDistributionHandCards()
        {
            HandController hand = GetDistributionHand();
            if (hand == null)
            {
                return new List<Card3D>();
            }
            try
            {
                return hand.GetCardsAccessibleForTargeting().Where(card => card != null).ToList();
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.HZ() + e.Message);
                return new List<Card3D>();
            }
        }

        /// <summary>
        /// Counts all non-null owned cards, not just targetable ones. If that throws, it falls back
        /// to the targetable count.
        /// </summary>
        private int CountDistributionHandCards()
        {
            HandController hand = GetDistributionHand();
            if (hand == null)
            {
                return 0;
            }
            try
            {
                return hand.GetOwnedCards().Count(card => card != null);
            }
            catch
            {
                return GetDistributionHandCards().Count;
            }
        }

        private ReparentHandController GetReparentHand()
        {
            return GetDistributionHand() as ReparentHandController;
        }

        /// <summary>
        /// Endpoint ID of the reparent hand's current source, or null when the hand is not a
        /// ReparentHandController or the lookup fails.
        /// </summary>
        private string GetDistributingEndpointId()
        {
            try
            {
                return GetReparentHand()?.CurrentDistributingEndpoint?.EndpointID;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty set unless the menu is a ReparentCardMenu. Empty IDs are skipped, and
        /// the set is rebuilt on every call, so each DescribeCard in a reparent menu queries the
        /// constraints again.
        /// </summary>
        private HashSet<string> GetEligibleDistributionIds()
        {
            HashSet<string> ids = new HashSet<string>();
            if (!(distributionMenu is ReparentCardMenu))
            {
                return ids;
            }
            try
            {
                foreach (string id in distributionMenu.AttachmentConstraints.GetCardIDsEligibleToDistributeAttachments(null))
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.Hz() + e.Message);
            }
            return ids;
        }

        private bool IsEligibleForDistribution(Card3D card)
        {
            return card != null && distributionMenu is ReparentCardMenu && GetEligibleDistributionIds().Contains(card.entityID);
        }

        /// <summary>
        /// When the card is not already the current distributing endpoint, it is clicked through
        /// its override listener with false and the placement context refreshed. A card without
        /// that listener is refused. If no hand cards exist yet, the card is stored for Reset to
        /// poll.
        /// </summary>
        private void SelectDistributionSource(Card3D card)
        {
            if (distributionMenu == null || matchManager == null || card == null)
            {
                return;
            }
            if (GetDistributingEndpointId() != card.entityID)
            {
                IOverrideCardClickListener listener = card.Interactions != null ? card.Interactions.OverrideClickListener : null;
                if (listener == null)
                {
                    screens.Speech.A(StringTable.hA() + CardDisplayHelpers.GetCardDisplayName(card) + StringTable.HL(), true);
                    return;
                }
                try
                {
                    ((ICardClickListener)listener).OnCardClicked(card, false);
                }
                catch (Exception e)
                {
                    FileLogger.LogError(StringTable.ha() + e.Message);
                }
                try
                {
                    matchManager.TargetingHandler.RefreshPlacementContext();
                }
                catch
                {
                }
            }
            if (!TryTargetFirstHandCard(card))
            {
                pendingDistributionCard = card;
                distributionPollTicks = 0;
            }
        }

        /// <summary>
        /// Targets the first distribution hand card. It returns true whenever the hand has cards,
        /// even if targeting failed. The source is named only when targeting succeeded.
        /// </summary>
        private bool TryTargetFirstHandCard(Card3D source)
        {
            List<Card3D> handCards = GetDistributionHandCards();
            if (handCards.Count == 0)
            {
                return false;
            }
            BeginDistributionTarget(handCards[0]);
            if (placing)
            {
                screens.Speech.A(StringTable.hB() + CardDisplayHelpers.GetCardDisplayName(source), false);
            }
            return true;
        }

        /// <summary>
        /// Called from Reset instead of key handling. It stops when the menu is gone or closed.
        /// Each poll refreshes the context first, and after 10 failed polls it gives up and names
        /// the card: a poll that raises the count from 9 to 10 ends the wait.
        /// </summary>
        private void PollPendingDistribution()
        {
            if (distributionMenu == null || !distributionMenu.isOpen || pendingDistributionCard == null)
            {
                pendingDistributionCard = null;
                return;
            }
            try
            {
                matchManager?.TargetingHandler.RefreshPlacementContext();
            }
            catch
            {
            }
            Card3D card = pendingDistributionCard;
            if (TryTargetFirstHandCard(card))
            {
                pendingDistributionCard = null;
                return;
            }
            distributionPollTicks++;
            if (distributionPollTicks >= 10)
            {
                pendingDistributionCard = null;
                screens.Speech.A(StringTable.hb() + CardDisplayHelpers.GetCardDisplayName(card), true);
            }
        }

        /// <summary>
        /// Adds a suffix only under a ReparentCardMenu. While placing it marks valid receivers;
        /// otherwise it marks cards eligible as distribution sources.
        /// </summary>
        private string GetDistributionSuffix(Card3D card)
        {
            if (!(distributionMenu is ReparentCardMenu) || card == null)
            {
                return StringTable.R();
            }
            if (placing)
            {
                if (!IsValidDistributionReceiver(card))
                {
                    return StringTable.R();
                }
                return StringTable.hC();
            }
            if (!IsEligibleForDistribution(card))
            {
                return StringTable.R();
            }
            return StringTable.hc();
        }

        /// <summary>
        /// Owner of board position (PlayerPos)9 on the local side, when that owner is an
        /// ICardPlacementReceiver.
        /// </summary>
        private ICardPlacementReceiver GetPlayReceiver()
        {
            if (matchManager == null)
            {
                return null;
            }
            return matchManager.GetOwnerForBoardPos(Board.GetBoardPos((PlayerPos)9, LocalPlayer)) as ICardPlacementReceiver;
        }

        /// <summary>
        /// Only the own active, bench and deck slots map to a board position; every other slot
        /// gives null.
        /// </summary>
        private MatchLogic.BoardPos? GetBoardPosForSlot(SlotKind slot)
        {
            switch (slot)
            {
                case SlotKind.SelfActive:
                    return Board.GetBoardPos((PlayerPos)6, LocalPlayer);
                case SlotKind.SelfBench:
                    return Board.GetBoardPos((PlayerPos)5, LocalPlayer);
                case SlotKind.SelfDeck:
                    return Board.GetBoardPos((PlayerPos)1, LocalPlayer);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the tutorial's focused card only while FtueState reports secondary targeting for
        /// this match.
        /// </summary>
        private Card3D GetTutorialFocusedCard()
        {
            if (!FtueState.HasSecondaryTargeting(matchManager))
            {
                return null;
            }
            FTUEMatchManager ftue = FTUEMatchManager.Instance;
            return ftue != null ? ftue.focusedCard : null;
        }

        /// <summary>
        /// Announces the tutorial card only when no menu is open, no network animation is running,
        /// and the card's owner matches the owner of its current board position.
        /// </summary>
        private Card3D GetAnnounceableFocusedCard()
        {
            Card3D card = GetTutorialFocusedCard();
            if (card == null)
            {
                return null;
            }
            if (IsMenuOpen())
            {
                return null;
            }
            if (MatchNetworkParser.PerformingAnimations())
            {
                return null;
            }
            if (!IsCardAtItsPosition(card))
            {
                return null;
            }
            return card;
        }

        /// <summary>
        /// A null card or a missing filter passes. A filter that throws is logged and also passes,
        /// so a failing filter does not lock the player out.
        /// </summary>
        private bool PassesTutorialFilter(Card3D card)
        {
            if (card == null)
            {
                return true;
            }
            Func<Card3D, bool> filter = FtueState.GetSecondaryTargetingFilter(matchManager);
            if (filter == null)
            {
                return true;
            }
            try
            {
                return filter(card);
            }
            catch (Exception e)
            {
                FileLogger.LogError(StringTable.hD() + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Searches the local hand's targetable cards by entity ID first. If none matches, it
        /// returns the top card of the first hand slot holding that ID. Failures are logged and
        /// give null.
        /// </summary>
        private Card3D FindHandCard(string entityId)
        {
            if (string.IsNullOrEmpty(entityId) || matchManager == null)
            {
                return null;
            }
            try
            {
                HandFanController hand = matchManager.board?.GetPlayer(LocalPlayer)?.hand;
                if (hand == null)
                {
                    return null;
                }
                foreach (Card3D card in hand.GetCardsAccessibleForTargeting())
                {
                    if (card != null && card.cardInfo != null && card.cardInfo.entityID == entityId)
                    {
                        return card;
                    }
                }
                foreach (HandCardSlot slot in hand.HandSlots)
                {
                    if (slot != null && slot.DoesSlotContainCardEntityID(entityId))
                    {
                        return slot.GetTopCard();
                    }
                }
            }
            catch (Exception e)
            {
                FileLogger.LogWarning(StringTable.hd() + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds a log-only summary: the three list counts (or a placeholder without card info),
        /// the match's action, setup and turn flags, the network turn flag, and the two tutorial
        /// flags.
        /// </summary>
        private string DescribeActionState(Card3D card)
        {
            CardInfo info = card?.cardInfo;
            string counts = info != null
                ? string.Format(StringTable.he(), info.placeableBoardPos.Count, info.attachableEntities.Count, info.activeUsableActions.Count)
                : StringTable.hE();
            bool networkTurn = false;
            try
            {
                networkTurn = NetworkMatchController.currentMatchInfo?.myPlayerInfo?.isMyTurn ?? false;
            }
            catch
            {
            }
            return string.Format(StringTable.hF(), counts, matchManager?.CanPerformNewActions, matchManager?.IsSetupPhase, matchManager?.IsMyTurn, networkTurn, FtueState.FtueIsRunning, FtueState.HasSecondaryTargeting(matchManager));
        }

        /// <summary>
        /// Forgets the last ID when no tutorial card exists, so the same card is announced again
        /// when it returns. When the card exists but cannot be announced yet, the ID is kept, so
        /// the card is spoken once it becomes announceable. Otherwise each new entity ID is spoken
        /// once.
        /// </summary>
        private void AnnounceTutorialFocus()
        {
            if (GetTutorialFocusedCard() == null)
            {
                lastFocusedEntityId = StringTable.R();
                return;
            }
            Card3D card = GetAnnounceableFocusedCard();
            if (card == null)
            {
                return;
            }
            if (card.entityID == lastFocusedEntityId)
            {
                return;
            }
            lastFocusedEntityId = card.entityID;
            screens.Speech.A(DescribeFocusedCard(card), false);
        }

        /// <summary>
        /// Any exception is treated as no menu open.
        /// </summary>
        private bool IsMenuOpen()
        {
            try
            {
                return matchManager != null && matchManager.MenuNavigation != null && matchManager.MenuNavigation.IsAnyMenuOpen();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The location suffix is added only when GetSlotForCard finds a slot.
        /// </summary>
        private string DescribeFocusedCard(Card3D card)
        {
            SlotKind? slot = GetSlotForCard(card);
            string location = slot.HasValue ? StringTable.hf() + CardDisplayHelpers.GetSlotLabel(slot.Value) : StringTable.R();
            return StringTable.hG() + CardDisplayHelpers.GetCardDisplayName(card) + location;
        }

        /// <summary>
        /// Returns null while the card is not at its recorded position. Position code 4 gives a
        /// slot only for the local side, and code 1 maps to SelfDeck for either side.
        /// </summary>
        private SlotKind? GetSlotForCard(Card3D card)
        {
            CardInfo info = card?.cardInfo;
            if (info == null)
            {
                return null;
            }
            if (!IsCardAtItsPosition(card))
            {
                return null;
            }
            PlayerPos position = Board.GetPlayerPos(info.currentPos);
            bool mine = Board.GetPlayerI(info.currentPos) == LocalPlayer;
            switch (position)
            {
                case (PlayerPos)6:
                    return mine ? SlotKind.SelfActive : SlotKind.OppActive;
                case (PlayerPos)5:
                    return mine ? SlotKind.SelfBench : SlotKind.OppBench;
                case (PlayerPos)4:
                    return mine ? SlotKind.SelfHand : (SlotKind?)null;
                case (PlayerPos)3:
                    return mine ? SlotKind.SelfLivingArea : SlotKind.OppLivingArea;
                case (PlayerPos)1:
                    return SlotKind.SelfDeck;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Compares by reference the card's owner with the owner of the board position in its
        /// cardInfo; missing info, no match or an exception give false. The card itself must not be
        /// null.
        /// </summary>
        private bool IsCardAtItsPosition(Card3D card)
        {
            CardInfo info = card.cardInfo;
            if (info == null || matchManager == null)
            {
                return false;
            }
            try
            {
                return ReferenceEquals(card.owner, matchManager.GetOwnerForBoardPos(info.currentPos));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only three states have a text; all others give null, and each caller chooses its own
        /// fallback.
        /// </summary>
        private static string GetPhaseAnnouncement(MatchManager.MatchState state)
        {
            switch (state)
            {
                case (MatchManager.MatchState)1:
                    return StringTable.hg();
                case (MatchManager.MatchState)2:
                    return StringTable.hH();
                case (MatchManager.MatchState)3:
                    return StringTable.hh();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Defaults make an unset option always available and doing nothing; BuildOptions and
        /// AddActionOption replace all three fields.
        /// </summary>
        private sealed class MenuOption
        {
            public string Label = StringTable.R();
            public Func<bool> CanActivate = () => true;
            public Action Activate = () => { };
        }

        /// <summary>
        /// Placement is used only for an untargeted play waiting for Enter; targeted placement
        /// stays in Idle with the placing flag set.
        /// </summary>
        private enum FocusMode
        {
            Idle,
            OptionMenu,
            CardBrowse,
            Placement
        }
    }
}
