/*
 * Gives keyboard and speech control of a card match board, driven by Harmony postfixes on
 * MatchManager.StartGame and LoadEndBattleScreen that open and close one shared screen handler.
 * Each frame Tick first watches the board for changes worth speaking: the turn, new hand cards,
 * the Done button and the tutorial's card. It then routes keys to one mode, checked in this order:
 * the attack overlay's actions, a modal choice list, or the board cursor. Playing a card either
 * plays it at once through the targeting handler or builds a choice list whose entries pick the
 * card up with a keyboard placement initiator, and the drop is armed on a later frame.
 * Energy-attach prompts reuse the same choice list and the same drop path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MatchLogic;
using RainierClientSDK;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using Zone = PokemonTCGLiveAccessibility.Screens.BattleBoardReader.Zone;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The match board. Opens when MatchManager.StartGame runs and closes at LoadEndBattleScreen.
    /// Letter keys pick a zone (Shift for the opponent's), Left/Right walk its cards, Up/Down read
    /// the card's details, Enter plays a hand card or opens the actions of a Pokémon in play, T
    /// reads the status, E ends the turn, Tab/Enter press the message bar's Done button and Escape
    /// opens the battle menu. Energy-attach prompts are handed over by BattlePromptScreen.
    /// </summary>
    internal sealed class BattleScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static postfixes and BeginAttachSelection reach the screen.
        /// </summary>
        private static BattleScreen _instance;
        /// <summary>
        /// Supplies speech and decides whether this handler is the foreground or background screen.
        /// </summary>
        private readonly ScreenRouter _router;
        // Walks the attack overlay's buttons (attacks, abilities, retreat).
        private readonly KeyboardNavigator _actionNav;
        /// <summary>
        /// One initiator serves every drop. It is reset before each pickup and whenever the state
        /// or an attach prompt ends, so no earlier receiver carries over.
        /// </summary>
        private readonly KbPlacementInitiator _init = new KbPlacementInitiator();

        /// <summary>
        /// Null when no match is open; Tick closes the screen as soon as it finds this null.
        /// </summary>
        private MatchManager _mgr;
        /// <summary>
        /// Guards Open, Close and StartAttach so the router activates or deactivates this handler
        /// only once per change.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Left alone by ResetState, so the long key list is spoken only on the first OnEnter of
        /// this instance.
        /// </summary>
        private bool _hintGiven;
        // Opened under a dialogue: OnEnter stays silent and OnResume announces the board.
        private bool _announcePending;

        // Board cursor: the zone picked with a letter key, its cards, the card and its detail line.
        private Zone _zone = Zone.MyHand;
        /// <summary>
        /// A snapshot of the selected zone, replaced by RefreshCards before each use.
        /// </summary>
        private List<Card3D> _cards = new List<Card3D>();
        private int _idx;
        /// <summary>
        /// -1 stands for the card's own summary; 0 and up index the card's detail lines.
        /// </summary>
        private int _line = -1;

        // Watched each frame: whose turn it is, the hand's cards, the Done button, the tutorial's card.
        private bool? _myTurn;
        /// <summary>
        /// Like _myTurn, this is null until the first WatchBoard reading, so the cards dealt at the
        /// start are not reported as added.
        /// </summary>
        private HashSet<string> _handIds;
        private bool _doneVisible;
        private bool _doneFocused;
        /// <summary>
        /// Compared by reference, so each change of the tutorial's card is spoken once.
        /// </summary>
        private Card3D _ftueCard;
        private bool _watchFailed;

        // The attack overlay while its actions are being walked.
        private bool _actionsOpen;
        /// <summary>
        /// Used by ActionLabel to look up an attack's cost and effect by its button text.
        /// </summary>
        private Card3D _actionCard;

        // A modal list of choices: where to play a card, which energy to attach, which Pokémon gets it.
        private readonly List<Choice> _choices = new List<Choice>();
        private int _choiceIdx;
        /// <summary>
        /// Run by Escape or Backspace. Each list sets its own: cancelling play, going back to the
        /// energy list, or a reminder that keeps the attach list open.
        /// </summary>
        private Action _choiceBack;

        // A card was picked up; the drop is armed on the next frame, once the game holds it.
        private bool _armNextTick;

        // Energy attachment handed over by BattlePromptScreen.
        private AttachmentDistributionSelectionMenu _attachMenu;
        /// <summary>
        /// Frames left before the attach list is rebuilt; 0 means nothing is pending.
        /// </summary>
        private int _attachRefreshIn;
        /// <summary>
        /// Read through reflection because the field is private; it can be null, and AttachHand
        /// then returns an empty list.
        /// </summary>
        private static readonly FieldInfo AttachHandField =
            AccessTools.Field(typeof(AttachmentDistributionSelectionMenu), "handController");

        /// <summary>
        /// L and S give the same zone with or without Shift, because the lost zone entry and the
        /// stadium map both sides to one zone.
        /// </summary>
        private static readonly (KeyCode key, Zone mine, Zone theirs)[] ZoneKeys =
        {
            (KeyCode.A, Zone.MyActive, Zone.OppActive),
            (KeyCode.B, Zone.MyBench, Zone.OppBench),
            (KeyCode.C, Zone.MyHand, Zone.OppHand),
            (KeyCode.X, Zone.MyDiscard, Zone.OppDiscard),
            (KeyCode.D, Zone.MyDeck, Zone.OppDeck),
            (KeyCode.P, Zone.MyPrize, Zone.OppPrize),
            (KeyCode.L, Zone.MyLostZone, Zone.MyLostZone),
            (KeyCode.S, Zone.Stadium, Zone.Stadium),
        };

        public string Name => "Battle";

        /// <summary>
        /// Each new instance replaces _instance. Tab is turned off in the action list, and its back
        /// key closes the actions and speaks the current card again.
        /// </summary>
        public BattleScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _actionNav = new KeyboardNavigator(router.Speech) { AllowTab = false, OnBack = () => CloseActions(true) };
        }

        /// <summary>
        /// The instance is made before patching so the postfixes find it. If StartGame is missing,
        /// nothing is patched and only an attach hand-over can activate the screen.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new BattleScreen(router);
            var start = AccessTools.Method(typeof(MatchManager), "StartGame");
            if (start == null) { Log.Error("BattleScreen: MatchManager.StartGame not found"); return; }
            harmony.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(BattleScreen), nameof(StartGame_Postfix))));
            var end = AccessTools.Method(typeof(MatchManager), "LoadEndBattleScreen");
            if (end != null)
                harmony.Patch(end, postfix: new HarmonyMethod(AccessTools.Method(typeof(BattleScreen), nameof(LoadEndBattleScreen_Postfix))));
            else
                Log.Warn("BattleScreen: MatchManager.LoadEndBattleScreen not found — the board closes when the match manager goes away");
            Log.Info("BattleScreen installed");
        }

        /// <summary>
        /// Exceptions from Open are logged here so they don't reach the caller of the patched
        /// StartGame.
        /// </summary>
        private static void StartGame_Postfix(MatchManager __instance)
        {
            if (_instance == null || __instance == null) return;
            try { _instance.Open(__instance); }
            catch (Exception e) { Log.Error("BattleScreen.Open threw: " + e.Message); }
        }

        /// <summary>
        /// Only the manager the board was opened with can close it, so a different manager ending
        /// leaves the open board alone.
        /// </summary>
        private static void LoadEndBattleScreen_Postfix(MatchManager __instance)
        {
            if (_instance == null || !ReferenceEquals(_instance._mgr, __instance)) return;
            _instance.Close("Match over");
        }

        /// <summary>
        /// BattlePromptScreen's hand-over of an energy-attach prompt: pick an energy, then the
        /// Pokémon for it, as often as wanted, then Done.
        /// </summary>
        public static void BeginAttachSelection(AttachmentDistributionSelectionMenu menu, string locText)
        {
            // Ignored when no screen exists or no menu is given; failures are logged, not thrown
            // back to BattlePromptScreen.
            if (_instance == null || menu == null) return;
            try { _instance.StartAttach(menu, locText); }
            catch (Exception e) { Log.Error("BattleScreen.StartAttach threw: " + e.Message); }
        }

        /// <summary>
        /// State is reset even when the screen is already active, so a new StartGame swaps in the
        /// new manager and resets the cursor without activating the handler twice.
        /// </summary>
        private void Open(MatchManager mgr)
        {
            _mgr = mgr;
            ResetState();
            if (_active) return;
            _active = true;
            // Behind an open dialogue the board waits underneath and speaks when it surfaces.
            if (_router.Active is DialogueScreen) { _announcePending = true; _router.ActivateBackground(this); }
            else _router.Activate(this);
        }

        /// <summary>
        /// CloseActions runs before _mgr is cleared because CloseOverlay needs the manager to reach
        /// the overlay. Tick passes null, so a vanished manager closes the screen silently.
        /// </summary>
        private void Close(string say)
        {
            if (!_active) return;
            _active = false;
            CloseActions(false);
            ResetState();
            _mgr = null;
            _router.Deactivate(this);
            if (say != null) _router.Speech.Say(say, interrupt: false);
        }

        /// <summary>
        /// Leaves _active, _mgr, _hintGiven and the action overlay state untouched; Open and Close
        /// handle those themselves.
        /// </summary>
        private void ResetState()
        {
            _zone = Zone.MyHand;
            _cards.Clear();
            _idx = 0;
            _line = -1;
            _myTurn = null;
            _handIds = null;
            _doneVisible = _doneFocused = false;
            _ftueCard = null;
            _watchFailed = false;
            _choices.Clear();
            _armNextTick = false;
            _attachMenu = null;
            _attachRefreshIn = 0;
            _init.Reset();
            _announcePending = false;
        }

        public void OnEnter()
        {
            if (_announcePending) return;
            string say = "Battle. " + TurnPhrase();
            if (!_hintGiven)
            {
                _hintGiven = true;
                say += ". Zones: A active, B bench, C hand, X discard, D deck, P prizes, L lost zone, S stadium, "
                     + "Shift for the opponent's. T status, E end turn, Escape battle menu";
            }
            _router.Speech.Say(say);
        }

        /// <summary>
        /// Cards are read again because the board may have changed while another screen was on top.
        /// A pending choice list is spoken again after that.
        /// </summary>
        public void OnResume()
        {
            RefreshCards();
            if (_announcePending) { _announcePending = false; OnEnter(); }
            else if (_choices.Count > 0) SpeakChoice(interrupt: false);
        }

        public void OnExit() { }

        /// <summary>
        /// Speaks the turn, then either the current choice or the current card, without
        /// interrupting.
        /// </summary>
        public void RespeakAll()
        {
            _router.Speech.Say("Battle. " + TurnPhrase());
            if (_choices.Count > 0) SpeakChoice(interrupt: false);
            else if (_cards.Count > 0) _router.Speech.Say(Describe(_idx), interrupt: false);
        }

        /// <summary>
        /// Changes whenever the zone, card, detail line, choice list, action mode or turn changes.
        /// </summary>
        public string StateSignature() =>
            $"Battle|{_zone}|{_idx}|{_line}|{_choices.Count}|{_choiceIdx}|{_actionsOpen}|{_myTurn}";

        /// <summary>
        /// Without a manager the screen closes before anything else runs. An attach menu closed by
        /// the game ends attach mode here.
        /// </summary>
        public void Tick()
        {
            if (_mgr == null) { Close(null); return; }
            if (_attachMenu != null && !_attachMenu.isOpen) EndAttach();
            // A failing read is logged once per match, so it can't flood the log or block the keys.
            try { WatchBoard(); }
            catch (Exception e) { if (!_watchFailed) Log.Warn("BattleScreen: board watch threw: " + e.Message); _watchFailed = true; }
            // The board is still watched while the game window is unfocused, but keys are ignored.
            if (!Application.isFocused) return;
            if (_armNextTick)
            {
                // Arming uses the whole frame. During an attach it starts the countdown: set to 5
                // here, it reaches 0 five frames later and the energy list is rebuilt.
                _armNextTick = false;
                _init.ArmPlacement();
                if (_attachMenu != null) _attachRefreshIn = 5;
                return;
            }
            // The attach list is rebuilt a few frames after a drop, once the energy has left the hand.
            if (_attachRefreshIn > 0 && --_attachRefreshIn == 0 && _attachMenu != null) { ShowAttachEnergies(interrupt: false); return; }
            // Only one input mode runs per frame: actions first, then choices, then the board.
            if (_actionsOpen) { TickActions(); return; }
            if (_choices.Count > 0) { TickChoices(); return; }
            TickBoard();
        }

        // ---------- what changes without a key press ----------

        private void WatchBoard()
        {
            // The turn phrase is spoken only on a change after the first reading, for example when
            // the turn passes from you to the opponent.
            bool turn = IsMyTurn();
            if (_myTurn != turn)
            {
                // The first reading after the start is spoken by OnEnter.
                if (_myTurn.HasValue) _router.Speech.Say(TurnPhrase(), interrupt: false);
                _myTurn = turn;
            }

            var hand = BattleBoardReader.GetHandCardsAll(_mgr);
            // Empty ids are left out of the set. Example: the hand goes from cards a and b to a, b
            // and c, so only c's name is spoken as added.
            var ids = new HashSet<string>(hand.Select(c => c.entityID).Where(id => !string.IsNullOrEmpty(id)));
            if (_handIds != null)
            {
                var added = hand.Where(c => c.entityID != null && !_handIds.Contains(c.entityID)).Select(BattleBoardReader.CardName).ToList();
                if (added.Count > 0) _router.Speech.Say("Added to your hand: " + string.Join(", ", added), interrupt: false);
            }
            _handIds = ids;

            // The message bar's instruction is read once when its Done button appears.
            bool done = DoneButton() != null;
            // Spoken only when the button goes from hidden to shown, not on every frame it stays
            // visible.
            if (done && !_doneVisible)
            {
                string text = _mgr.MessageBarScreenSpace?.CurrText?.Trim();
                if (!string.IsNullOrEmpty(text)) _router.Speech.Say(text, interrupt: false);
            }
            _doneVisible = done;
            // A Done focus from Tab is dropped once the button disappears.
            if (!done) _doneFocused = false;

            // The tutorial's highlighted card is named each time it changes.
            Card3D ftue = FTUEMatchManager.Instance != null ? FTUEMatchManager.Instance.focusedCard : null;
            if (!ReferenceEquals(ftue, _ftueCard))
            {
                _ftueCard = ftue;
                if (ftue != null) _router.Speech.Say("Tutorial: " + BattleBoardReader.CardNameWithType(ftue), interrupt: false);
            }
        }

        // ---------- board keys ----------

        private void TickBoard()
        {
            // Escape, Tab and Enter are checked before any other key clears the Done focus, so Tab
            // followed by Enter presses Done.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.Escape)) { BattleSettingsScreen.TryOpen(); return; }
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                Button b = DoneButton();
                if (b == null) { _router.Speech.Say("No Done button"); return; }
                _doneFocused = true;
                _router.Speech.Say(b.IsInteractable() ? "Done button" : "Done button, unavailable");
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (_doneFocused) { _doneFocused = false; PressDone(); }
                else ActivateCard();
                return;
            }
            // Any other key moves focus back from the Done button to the cards.
            if (Input.anyKeyDown) _doneFocused = false;

            foreach (var (key, mine, theirs) in ZoneKeys)
            {
                if (Input.GetKeyDown(key)) { SelectZone(shift ? theirs : mine); return; }
            }
            if (Input.GetKeyDown(KeyCode.T)) { SpeakStatus(); return; }
            if (Input.GetKeyDown(KeyCode.E)) { EndTurn(); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { MoveCard(_idx + 1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { MoveCard(_idx - 1); return; }
            if (Input.GetKeyDown(KeyCode.Home)) { MoveCard(0); return; }
            if (Input.GetKeyDown(KeyCode.End)) { MoveCard(int.MaxValue); return; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { ReadLine(1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { ReadLine(-1); return; }
            // 1–9 jump to that card, 0 to the tenth.
            for (int i = 0; i <= 9; i++)
            {
                // Example: 3 picks the third card (index 2), and 0 picks index 9, which MoveCard
                // clamps to the last card when the zone has fewer.
                if (Input.GetKeyDown(KeyCode.Alpha0 + i) || Input.GetKeyDown(KeyCode.Keypad0 + i))
                {
                    MoveCard(i == 0 ? 9 : i - 1);
                    return;
                }
            }
        }

        /// <summary>
        /// Selecting a zone always starts at its first card, with the detail line reset to the card
        /// summary.
        /// </summary>
        private void SelectZone(Zone z)
        {
            _zone = z;
            _idx = 0;
            _line = -1;
            string name = Capitalize(BattleBoardReader.ZoneName(z));
            // Decks, prizes and the opponent's hand are only counted.
            if (BattleBoardReader.IsCountOnly(z))
            {
                // Emptying the list makes the arrow keys answer "No cards here" in count-only
                // zones.
                _cards.Clear();
                int n = BattleBoardReader.GetCount(z);
                _router.Speech.Say($"{name}, {n} card{(n == 1 ? "" : "s")}");
                return;
            }
            _cards = BattleBoardReader.GetCards(_mgr, z);
            if (_cards.Count == 0) { _router.Speech.Say(name + ", empty"); return; }
            // The hand's heading counts every hand card, while the positions spoken by Describe
            // count the entries GetCards returns.
            int total = z == Zone.MyHand ? BattleBoardReader.GetHandCardsAll(_mgr).Count : _cards.Count;
            _router.Speech.Say($"{name}, {total} card{(total == 1 ? "" : "s")}. {Describe(0)}");
        }

        // The zone is read again before each use, so the list follows the board.
        private void RefreshCards()
        {
            // Example: the cursor is on index 4 and the zone now holds 3 cards, so it moves to
            // index 2.
            if (_mgr == null || BattleBoardReader.IsCountOnly(_zone)) { _cards.Clear(); return; }
            _cards = BattleBoardReader.GetCards(_mgr, _zone);
            _idx = _cards.Count == 0 ? 0 : Mathf.Clamp(_idx, 0, _cards.Count - 1);
        }

        /// <summary>
        /// int.MaxValue means End; any other target is clamped. Right on the last card stays there
        /// and reads that card again.
        /// </summary>
        private void MoveCard(int target)
        {
            RefreshCards();
            if (_cards.Count == 0) { _router.Speech.Say("No cards here"); return; }
            int next = target == int.MaxValue ? _cards.Count - 1 : Mathf.Clamp(target, 0, _cards.Count - 1);
            _idx = next;
            _line = -1;
            _router.Speech.Say(Describe(_idx));
        }

        /// <summary>
        /// Expects a valid index into _cards. In play, cards get the short summary; elsewhere they
        /// get name and type, plus copies for stacked hand cards, as in "name, 2 copies, 1 of 5".
        /// </summary>
        private string Describe(int i)
        {
            Card3D card = _cards[i];
            string text;
            if (_zone == Zone.MyHand)
            {
                text = BattleBoardReader.CardNameWithType(card);
                int copies = BattleBoardReader.HandStackCount(_mgr, card);
                if (copies > 1) text += $", {copies} copies";
            }
            else if (IsInPlay(_zone)) text = BattleBoardReader.ShortSummary(card);
            else text = BattleBoardReader.CardNameWithType(card);
            return $"{text}, {i + 1} of {_cards.Count}";
        }

        private static bool IsInPlay(Zone z) =>
            z == Zone.MyActive || z == Zone.MyBench || z == Zone.OppActive || z == Zone.OppBench;

        // Before the first line is the card itself.
        private void ReadLine(int dir)
        {
            RefreshCards();
            if (_cards.Count == 0) { _router.Speech.Say("No card selected"); return; }
            List<string> lines = BattleBoardReader.DetailLines(_cards[_idx]);
            if (lines.Count == 0) { _router.Speech.Say("No details"); return; }
            if (dir > 0 && _line >= lines.Count - 1) { _router.Speech.Say("Last line"); return; }
            _line = Mathf.Clamp(_line + dir, -1, lines.Count - 1);
            _router.Speech.Say(_line < 0 ? Describe(_idx) : lines[_line]);
        }

        /// <summary>
        /// Turn, both prize counts, both hand sizes, then each active Pokémon if there is one.
        /// </summary>
        private void SpeakStatus()
        {
            var parts = new List<string> { TurnPhrase() };
            parts.Add($"Prizes left: you {BattleBoardReader.GetCount(Zone.MyPrize)}, opponent {BattleBoardReader.GetCount(Zone.OppPrize)}");
            parts.Add($"Cards in hand: you {BattleBoardReader.GetHandCardsAll(_mgr).Count}, opponent {BattleBoardReader.GetCount(Zone.OppHand)}");
            Card3D mine = BattleBoardReader.GetCards(_mgr, Zone.MyActive).FirstOrDefault();
            Card3D theirs = BattleBoardReader.GetCards(_mgr, Zone.OppActive).FirstOrDefault();
            if (mine != null) parts.Add("Your active: " + BattleBoardReader.ShortSummary(mine));
            if (theirs != null) parts.Add("Opponent's active: " + BattleBoardReader.ShortSummary(theirs));
            _router.Speech.Say(string.Join(". ", parts));
        }

        private void EndTurn()
        {
            // The turn is checked first so the game's end-turn call only runs on your own turn.
            if (!IsMyTurn()) { _router.Speech.Say("It's not your turn"); return; }
            try { MatchUserOperations.EndTurn("", false); _router.Speech.Say("Ending turn"); }
            catch (Exception e) { Log.Error("BattleScreen: EndTurn threw: " + e.Message); _router.Speech.Say("Couldn't end the turn"); }
        }

        // Enter on a card: hand cards are played, your Pokémon in play and the stadium open their actions.
        private void ActivateCard()
        {
            // The list is read again so the index points at a card that is still on the board.
            RefreshCards();
            if (_cards.Count == 0) { _router.Speech.Say("No card selected"); return; }
            Card3D card = _cards[_idx];
            // Under the tutorial only the card it allows can be used.
            Func<Card3D, bool> permit = FTUEHook.MatchFtuePermit(_mgr);
            bool allowed = true;
            // A permit check that throws leaves the card allowed.
            try { allowed = permit == null || permit(card); } catch { }
            if (!allowed)
            {
                _router.Speech.Say(_ftueCard != null
                    ? "The tutorial wants " + BattleBoardReader.CardNameWithType(_ftueCard)
                    : "The tutorial doesn't allow that card now");
                return;
            }
            if (_zone == Zone.MyHand) PlayFromHand(card);
            else if (_zone == Zone.MyActive || _zone == Zone.MyBench || _zone == Zone.Stadium) OpenActions(card);
            else _router.Speech.Say("No actions for " + BattleBoardReader.CardNameWithType(card));
        }

        // ---------- playing from the hand ----------

        private void PlayFromHand(Card3D card)
        {
            // Every target becomes a choice whose action picks the card up and aims it at that
            // target. Cancelling clears the list and the board keys take over again.
            CardInfo info = card.cardInfo;
            string name = BattleBoardReader.CardName(card);
            var targets = new List<Choice>();
            if (info != null)
            {
                // Pokémon the card can go onto (energy, tools, evolutions), then free board spots.
                foreach (string eid in info.attachableEntities ?? new List<string>())
                {
                    // Entities the manager can't resolve are skipped.
                    Card3D t = _mgr.GetCard(eid);
                    if (t != null) targets.Add(new Choice(BattleBoardReader.ShortSummary(t), t, () => Drop(card, t, BattleBoardReader.CardName(t))));
                }
                foreach (BoardPos pos in info.placeableBoardPos ?? new List<BoardPos>())
                {
                    // Positions without a placement receiver are skipped.
                    var owner = _mgr.GetOwnerForBoardPos(pos) as ICardPlacementReceiver;
                    string where = PosName(pos);
                    if (owner != null) targets.Add(new Choice(Capitalize(where), null, () => Drop(card, owner, where)));
                }
            }
            // A card without a target (most trainers) is played at once, as a click would.
            if (targets.Count == 0)
            {
                bool played = false;
                // Uses the game's reusable click initiator, not the keyboard one, because no
                // target has to be chosen.
                try { played = _mgr.TargetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false); }
                catch (Exception e) { Log.Error("BattleScreen: play TryTargetCard threw: " + e.Message); }
                _router.Speech.Say(played ? "Playing " + name : "Can't play " + name + " now");
                return;
            }
            OpenChoices("Play " + name + " where?", targets, () => { _choices.Clear(); _router.Speech.Say("Cancelled"); });
        }

        private string PosName(BoardPos pos)
        {
            // Compares against player ONE's positions only; any other position is named "the
            // board".
            if (pos.Equals(Board.GetBoardPos(PlayerPos.ACTIVE, PlayerID.ONE))) return BattleBoardReader.ZoneName(Zone.MyActive);
            if (pos.Equals(Board.GetBoardPos(PlayerPos.BENCH, PlayerID.ONE))) return BattleBoardReader.ZoneName(Zone.MyBench);
            if (pos.Equals(Board.GetBoardPos(PlayerPos.STADIUM, PlayerID.ONE))) return BattleBoardReader.ZoneName(Zone.Stadium);
            return "the board";
        }

        /// <summary>
        /// Picks the card up with the keyboard initiator aimed at the receiver; Tick arms the drop
        /// on the next frame.
        /// </summary>
        private void Drop(Card3D card, ICardPlacementReceiver receiver, string receiverName)
        {
            // The list is cleared first, so on success the board keys resume. The placement
            // context is refreshed and the initiator reset before the pickup. If the pickup fails
            // during an attach, the energy list is shown again, because it was just cleared.
            _choices.Clear();
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            bool held = false;
            try
            {
                targeting.RefreshPlacementContext();
                _init.Reset();
                held = targeting.TryTargetCard(card, _init, false);
            }
            catch (Exception e) { Log.Error("BattleScreen: TryTargetCard threw: " + e.Message); }
            if (!held)
            {
                _router.Speech.Say("Can't move " + BattleBoardReader.CardName(card) + " now");
                if (_attachMenu != null) ShowAttachEnergies();
                return;
            }
            // The receiver is recorded only after the game holds the card; the drop itself waits
            // for the next Tick.
            _init.SetChosen(receiver);
            _armNextTick = true;
            _router.Speech.Say(BattleBoardReader.CardName(card) + " to " + receiverName);
        }

        // ---------- energy attachment (handed over by BattlePromptScreen) ----------

        private void StartAttach(AttachmentDistributionSelectionMenu menu, string locText)
        {
            // The prompt can arrive before any StartGame postfix, so the manager is looked up in
            // the scene. The screen is activated without ResetState, so the cursor keeps its
            // values.
            if (_mgr == null) _mgr = MatchManager.GetInstanceFromScene();
            if (_mgr == null) { Log.Warn("BattleScreen: attach prompt without a match"); return; }
            CloseActions(false);
            _attachMenu = menu;
            _attachRefreshIn = 0;
            if (!_active)
            {
                _active = true;
                _router.Activate(this);
            }
            // When a prompt text is given it interrupts speech and the list follows it; otherwise
            // the list itself interrupts.
            if (!string.IsNullOrWhiteSpace(locText)) _router.Speech.Say(locText);
            ShowAttachEnergies(interrupt: string.IsNullOrWhiteSpace(locText));
        }

        // The menu's own hand holds the energy still to attach.
        private List<Card3D> AttachHand()
        {
            // Any failure gives an empty list, which leaves only Done in the attach choices.
            try
            {
                HandController hand = AttachHandField?.GetValue(_attachMenu) as HandController;
                if (hand != null) return hand.GetCardsAccessibleForTargeting().Where(c => c != null).ToList();
            }
            catch (Exception e) { Log.Warn("BattleScreen: attach hand read threw: " + e.Message); }
            return new List<Card3D>();
        }

        /// <summary>
        /// Done is always the last entry, so more than one entry means at least one energy is left.
        /// Back only speaks a reminder and keeps the list open.
        /// </summary>
        private void ShowAttachEnergies(bool interrupt = true)
        {
            var list = new List<Choice>();
            foreach (Card3D energy in AttachHand())
            {
                Card3D e = energy;
                list.Add(new Choice(BattleBoardReader.CardNameWithType(e), e, () => ShowAttachTargets(e)));
            }
            list.Add(new Choice("Done", null, DoneAttach) { IsDone = true });
            OpenChoices(list.Count > 1 ? "Choose an energy to attach, or Done" : "No energy left to attach", list,
                () => _router.Speech.Say("Choose Done to finish attaching"), interrupt);
        }

        /// <summary>
        /// Back returns to the energy list. With no receivers the energy list stays open and only
        /// the message is spoken.
        /// </summary>
        private void ShowAttachTargets(Card3D energy)
        {
            var list = new List<Choice>();
            try
            {
                _mgr.TargetingHandler.RefreshPlacementContext();
                foreach (Card3D t in _attachMenu.ValidPlacementReceivers(energy).OfType<Card3D>())
                {
                    Card3D target = t;
                    list.Add(new Choice(BattleBoardReader.ShortSummary(target), target, () => Drop(energy, target, BattleBoardReader.CardName(target))));
                }
            }
            catch (Exception e) { Log.Error("BattleScreen: attach receivers threw: " + e.Message); }
            if (list.Count == 0) { _router.Speech.Say("No Pokémon can take " + BattleBoardReader.CardName(energy)); return; }
            OpenChoices("Attach " + BattleBoardReader.CardName(energy) + " to which Pokémon?", list, () => ShowAttachEnergies());
        }

        // Done finishes through the menu's CompleteReparentingAction, as BattlePromptScreen does.
        private void DoneAttach()
        {
            // Passes the zero value of the method's first parameter's enum type. The attach state
            // is not cleared here; EndAttach runs once Tick sees the menu closed.
            try
            {
                MethodInfo complete = typeof(AttachmentDistributionSelectionMenu)
                    .GetMethod("CompleteReparentingAction", BindingFlags.NonPublic | BindingFlags.Instance);
                if (complete == null) { Log.Error("BattleScreen: CompleteReparentingAction not found"); return; }
                complete.Invoke(_attachMenu, new[] { Enum.ToObject(complete.GetParameters()[0].ParameterType, 0) });
            }
            catch (Exception e) { Log.Error("BattleScreen: attach Done threw: " + e.Message); }
        }

        private void EndAttach()
        {
            // Also clears the choice list, so the board keys take over on the next frame.
            _attachMenu = null;
            _attachRefreshIn = 0;
            _choices.Clear();
            _init.Reset();
            _router.Speech.Say("Attaching finished", interrupt: false);
        }

        // ---------- choice lists ----------

        private void OpenChoices(string title, List<Choice> list, Action back, bool interrupt = true)
        {
            // The title is spoken with the caller's interrupt setting, and the first choice is
            // queued after it.
            _choices.Clear();
            _choices.AddRange(list);
            _choiceIdx = 0;
            _line = -1;
            _choiceBack = back;
            _router.Speech.Say(title, interrupt);
            SpeakChoice(interrupt: false);
        }

        /// <summary>
        /// Does nothing when the index is out of range, for example on an empty list.
        /// </summary>
        private void SpeakChoice(bool interrupt = true)
        {
            if (_choiceIdx < 0 || _choiceIdx >= _choices.Count) return;
            _router.Speech.Say($"{_choices[_choiceIdx].Label}, {_choiceIdx + 1} of {_choices.Count}", interrupt);
        }

        private void TickChoices()
        {
            // The back action may leave the list open, replace it or clear it, depending on the
            // list.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace)) { _choiceBack?.Invoke(); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { MoveChoice(_choiceIdx + 1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { MoveChoice(_choiceIdx - 1); return; }
            // FindIndex gives -1 when no entry is marked Done, and MoveChoice ignores that.
            if (Input.GetKeyDown(KeyCode.Tab)) { MoveChoice(_choices.FindIndex(c => c.IsDone)); return; }
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Up/Down read the choice's card, line by line.
                Card3D card = _choices[_choiceIdx].Card;
                List<string> lines = card != null ? BattleBoardReader.DetailLines(card) : new List<string>();
                int dir = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : -1;
                // A choice without a card, or with no detail lines, reads its label instead.
                if (lines.Count == 0 || (dir > 0 && _line >= lines.Count - 1)) { _router.Speech.Say(lines.Count == 0 ? _choices[_choiceIdx].Label : "Last line"); return; }
                _line = Mathf.Clamp(_line + dir, -1, lines.Count - 1);
                if (_line < 0) SpeakChoice(); else _router.Speech.Say(lines[_line]);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Choice c = _choices[_choiceIdx];
                // Choose may replace the list (energy to targets) or clear it (Drop), so nothing
                // here reads _choices afterwards.
                try { c.Choose(); }
                catch (Exception e) { Log.Error("BattleScreen: choice threw: " + e.Message); }
            }
        }

        private void MoveChoice(int i)
        {
            // Choices don't wrap; Left on the first or Right on the last does nothing.
            if (i < 0 || i >= _choices.Count) return;
            _choiceIdx = i;
            _line = -1;
            SpeakChoice();
        }

        // ---------- the attack overlay ----------

        private void OpenActions(Card3D card)
        {
            // An overlay open for another card is closed first, and one already open for this card
            // is reused. Only active, enabled buttons are collected. A missing tutorial action
            // gives IndexOf -1, which Math.Max turns into the first button.
            AttackOverlay overlay = _mgr.attackOverlay;
            var buttons = new List<Selectable>();
            try
            {
                if (overlay != null)
                {
                    if (overlay.isOpen && !ReferenceEquals(overlay.currentCard, card)) overlay.Close();
                    if (!overlay.isOpen) overlay.Show(card, null, true);
                    if (overlay.isOpen)
                        buttons = overlay.GetComponentsInChildren<Button>(false).Where(b => b.isActiveAndEnabled).Cast<Selectable>().ToList();
                }
            }
            catch (Exception e) { Log.Error("BattleScreen: attack overlay threw: " + e.Message); }
            if (buttons.Count == 0)
            {
                CloseOverlay();
                _router.Speech.Say("No actions for " + BattleBoardReader.CardNameWithType(card));
                return;
            }
            _actionCard = card;
            _actionsOpen = true;
            _actionNav.SetItems(buttons, ActionLabel);
            _actionNav.ForceFlatVertical();
            _router.Speech.Say("Actions for " + BattleBoardReader.CardName(card));
            // The tutorial's highlighted action, when it points into this menu, is focused first.
            int start = Math.Max(0, buttons.IndexOf(TutorialAction()));
            _actionNav.FocusIndex(start, interrupt: false);
        }

        // "Attack name, unavailable. cost 2 Fire, 30 damage. Effect text"
        private string ActionLabel(Selectable s)
        {
            // The button's first non-blank text is taken as the action name and looked up on the
            // current action card for its details.
            string label = KeyboardNavigator.DefaultLabel(s);
            string name = s.GetComponentsInChildren<TMPro.TMP_Text>(false).Select(t => t.text).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            string detail = name != null ? BattleBoardReader.ActionDetail(_actionCard, name) : "";
            return detail.Length > 0 ? label + ". " + detail : label;
        }

        // While the tutorial arms an action, only the control it highlights counts.
        private Selectable TutorialAction()
        {
            // Returns null when the highlighted control is not one of this menu's buttons.
            if (!FTUEHook.ActionArmingIndicatorActive) return null;
            Selectable want = FTUEHook.FocusedElement;
            return want != null && _actionNav.Items.Contains(want) ? want : null;
        }

        private void TickActions()
        {
            // If the game closed the overlay, action mode ends silently.
            AttackOverlay overlay = _mgr.attackOverlay;
            if (overlay == null || !overlay.isOpen) { CloseActions(false); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Selectable want = TutorialAction();
                if (want != null && !ReferenceEquals(want, _actionNav.Current))
                {
                    _router.Speech.Say("The tutorial wants " + ActionLabel(want));
                    return;
                }
                // When activation fails the menu stays open; when it succeeds the mode closes
                // without speaking, leaving the game's response to be heard.
                if (!_actionNav.Activate()) { _router.Speech.Say("Unavailable"); return; }
                CloseActions(false);
                return;
            }
            _actionNav.Tick();
        }

        private void CloseActions(bool announce)
        {
            // Calling it when no actions are open does nothing, so Close and StartAttach can call
            // it freely.
            if (!_actionsOpen) return;
            _actionsOpen = false;
            _actionCard = null;
            CloseOverlay();
            if (announce)
            {
                // On Escape the board cursor is refreshed and the current card is read again.
                RefreshCards();
                _router.Speech.Say(_cards.Count > 0 ? Describe(_idx) : "Closed");
            }
        }

        private void CloseOverlay()
        {
            try
            {
                // Works even after _mgr is cleared, and swallows overlay errors.
                AttackOverlay overlay = _mgr != null ? _mgr.attackOverlay : null;
                if (overlay != null && overlay.isOpen) overlay.Close();
            }
            catch (Exception e) { Log.Error("BattleScreen: overlay Close threw: " + e.Message); }
        }

        // ---------- helpers ----------

        private Button DoneButton()
        {
            // Returns the button only while it is active in the hierarchy; any exception counts as
            // no button.
            try
            {
                Transform t = _mgr?.MessageBarScreenSpace?.DoneButtonTransform;
                Button b = t != null ? t.GetComponent<Button>() : null;
                return b != null && b.gameObject.activeInHierarchy ? b : null;
            }
            catch { return null; }
        }

        private void PressDone()
        {
            Button b = DoneButton();
            if (b == null) { _router.Speech.Say("No Done button"); return; }
            // A button that can't be clicked is announced and not pressed.
            if (!b.IsInteractable()) { _router.Speech.Say("Done button, unavailable"); return; }
            b.onClick.Invoke();
        }

        private static bool IsMyTurn()
        {
            // Missing match info or an exception counts as the opponent's turn.
            try { return NetworkMatchController.currentMatchInfo?.myPlayerInfo?.isMyTurn == true; }
            catch { return false; }
        }

        private static string TurnPhrase() => IsMyTurn() ? "Your turn" : "Opponent's turn";

        /// <summary>
        /// Example: "bench" becomes "Bench"; null and empty strings are returned unchanged.
        /// </summary>
        private static string Capitalize(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Label is what is spoken, Card feeds the detail lines, and IsDone marks the entry Tab
        /// jumps to.
        /// </summary>
        private sealed class Choice
        {
            public readonly string Label;
            public readonly Card3D Card;
            public readonly Action Choose;
            public bool IsDone;

            public Choice(string label, Card3D card, Action choose)
            {
                Label = label;
                Card = card;
                Choose = choose;
            }
        }
    }
}
