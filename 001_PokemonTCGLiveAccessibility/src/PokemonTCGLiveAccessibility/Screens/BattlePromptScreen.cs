/*
 * Gives keyboard and speech control over the battle prompts where the game waits for the player to
 * pick something. Examples are prize cards, cards from a list, a Pokémon, an attack, text choices,
 * or where damage counters go. A Harmony postfix on SelectionOverlayOpener.RunSelectionRequest
 * passes each new prompt to OnPromptOpened. Attachment menus go from there to BattleScreen. Other
 * prompts go to BuildPrompt, which clears all per-prompt state and picks one Build*Options routine
 * by handler type; each fills _options with labelled entries whose Choose delegates drive the
 * game's menu through clicks, targeting or reflection. Tick then reads keys each frame, retries
 * parked actions and closes the screen once IsPromptOpen turns false. Further postfixes and
 * targeting events feed damage-counter drops back into the same shared fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using CardDatabase.DataAccess;
using HarmonyLib;
using MatchLogic;
using RainierClientSDK;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Battle selection prompts: choosing cards, prize cards, a Pokémon, an attack, or placing
    // energy / damage counters. Opens when SelectionOverlayOpener.RunSelectionRequest hands back a
    // selection handler, owns input while the game awaits the selection, and closes when it's done.
    internal sealed class BattlePromptScreen : IScreenHandler
    {
        /// <summary>
        /// Static so the static Harmony postfixes can reach the live screen; the constructor
        /// overwrites it, so the most recently built screen receives every hook.
        /// </summary>
        private static BattlePromptScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// True from activation in OnPromptOpened until Close. While true, a newly opened prompt
        /// only re-announces instead of activating the screen again.
        /// </summary>
        private bool _active;
        /// <summary>
        /// The game menu for the current prompt; IsPromptOpen reads it and Close nulls it, after
        /// which IsPromptOpen is always false.
        /// </summary>
        private ISelectionRequestHandler _handler;

        // Consecutive options sharing a parent card say the parent's name only once.
        private string _lastSpokenParent;

        /// <summary>
        /// Name this screen reports as its Name.
        /// </summary>
        public string Name { get { return "BattlePrompt"; } }

        /// <summary>
        /// Spoken first by Announce and included in StateSignature, so changing it changes the
        /// signature.
        /// </summary>
        private string _question = "";
        private readonly List<Option> _options = new List<Option>();
        /// <summary>
        /// Index into _options of the option being read; every rebuild resets it to 0, and Move
        /// clamps it without wrapping.
        /// </summary>
        private int _idx;

        // Set while activating behind a dialogue, so OnEnter doesn't announce.
        private bool _deferInitialAnnounce;
        /// <summary>
        /// -1 means the option's own label; 0 and up index into _lines. A null _lines means the
        /// detail lines for the current option are not built yet.
        /// </summary>
        private int _line = -1;
        private List<string> _lines;

        /// <summary>
        /// Once set, Tick ignores all input until the prompt closes; BuildPrompt and
        /// UnlimitedConfirm_Postfix clear it again.
        /// </summary>
        private bool _submitted;
        /// <summary>
        /// The selection count read back after the latest mark; MarkBoard compares it to _target to
        /// decide when to submit.
        /// </summary>
        private int _marked;
        /// <summary>
        /// Attachment and damage prompts set it to 0 so that no mark ever auto-submits.
        /// </summary>
        private int _target; // how many they must mark before the selection completes

        // Entity-selection overlays (cards to choose).
        private SelectionGroup _entityGroup;
        /// <summary>
        /// The selection behind an entity prompt; IsSelectedEid and TotalSelected read its groups,
        /// and it stays null for other prompt kinds.
        /// </summary>
        private EntitySelection _entitySel;
        private EntitySelectionOverlay _entityOverlay;
        // Click-driven entity overlays (BoardAttachedCardSelectionMenu / AttachedCardSelectionMenu).
        private BoardAttachedCardSelectionMenu _bacsMenu;
        /// <summary>
        /// True for both click-driven menu types. It picks the option-building branch in
        /// BuildEntityOptions and makes MarkEntity fetch the card directly by entity id.
        /// </summary>
        private bool _entityClickMenu;
        /// <summary>
        /// Negative values become 0 and a maximum below 1 becomes 1. For example, totalMaxAmount -1
        /// gives _entityMax 1, so the first successful mark submits at once.
        /// </summary>
        private int _entityMin;  // totalMinAmount
        private int _entityMax;  // totalMaxAmount

        // An action retried from Tick when its card wasn't ready to be clicked.
        private Action _pendingChoose;
        // Deferred board-attached card selection, retried from Tick until its parent's stack shows.
        private string _pendingSelectEid = "";
        /// <summary>
        /// Entity id of the card whose stack must be showing before the deferred selection is
        /// retried.
        /// </summary>
        private string _pendingSelectParent = "";
        /// <summary>
        /// Counts Tick calls spent on the deferred selection. It drives the every-8th-tick stack
        /// attempts and the give-up at 120.
        /// </summary>
        private int _pendingSelectTicks;

        // Prize-card selection.
        private PrizeCardSelectionMenu _prizeMenu;
        /// <summary>
        /// Bounds for the prize prompt. _prizeMin equal to _prizeMax means a fixed count that
        /// MarkPrize submits by itself.
        /// </summary>
        private int _prizeMin, _prizeMax;

        // Choose-a-Pokémon board selection.
        private BoardSelectionMenu _boardMenu;
        /// <summary>
        /// The first selection group of a board prompt; MarkBoard counts its selectedOptions
        /// against _target.
        /// </summary>
        private SelectionGroup _boardGroup;

        // New Active Pokémon (promotion).
        private ActivePromotionDragMenu _dragMenu;
        /// <summary>
        /// The first selection group of a promotion prompt; read only by IsOptionSelected.
        /// </summary>
        private SelectionGroup _dragGroup;

        // Energy attachment.
        private AttachmentDistributionSelectionMenu _attachMenu;
        /// <summary>
        /// The reparent selection whose unattached options make up the energy piles and receivers.
        /// </summary>
        private ReparentSelection _reparentSel;
        // The energy type picked from the piles, while choosing a Pokémon for it.
        private string _attachEnergyName;

        // Damage counter placement / movement.
        private ReparentDamageMenu _damageMenu;
        /// <summary>
        /// The damage selection; whether it has fromDamageSelections decides move versus put-on
        /// (IsDamageMove).
        /// </summary>
        private DamageSelection _damageSel;
        // The menu's own constraint evaluator: valid sources, valid receivers, minimum satisfied.
        private MatchLogic.ReparentDamageConstraintEvaluator _damageEval;
        // The Pokémon damage is being moved from.
        private string _damageSource;
        // Whether distribution from _damageSource has been started in the game.
        private bool _damageSourceStarted;
        // State of the counter drop in progress.
        private bool _damageDropLanded;
        /// <summary>
        /// Set once a counter drop is armed and cleared when it lands, ends or is cancelled. While
        /// set, PlaceDamage ignores new drops and SubmitDamage refuses.
        /// </summary>
        private bool _damageDropInFlight;
        /// <summary>
        /// A PlaceDamage call parked while the tutorial blocks the counter. The unblock hooks, the
        /// targetability event, or Backspace/Escape consume it.
        /// </summary>
        private Action _damageRetry;
        /// <summary>
        /// Guards the targeting handler subscriptions so OnDamagePlacementEnded and
        /// OnDamageTargetabilityEvaluated are attached at most once.
        /// </summary>
        private bool _damagePlacementEndedHooked;
        /// <summary>
        /// Target of the armed drop; AfterDamageDropApplied falls back to it when the receiver
        /// isn't a Card3D with an id.
        /// </summary>
        private string _damageTargetEid = "";

        /// <summary>
        /// While true, Tick runs TickAttachCommit and reads no keys.
        /// </summary>
        private bool _attachHolding;
        /// <summary>
        /// Ticks since the energy was picked up; the drop is armed when this reaches 2.
        /// </summary>
        private int _attachTicks;
        private ICardPlacementReceiver _attachReceiver; // the Pokémon we're attaching to
        private Card3D _attachEnergy;                   // the energy being attached

        // Keyboard placement initiators: pick up a card, then drop it on the chosen receiver.
        private readonly KbPlacementInitiator _damageInit = new KbPlacementInitiator();
        private readonly KbPlacementInitiator _attachInit = new KbPlacementInitiator();

        /// <summary>
        /// Fetched from the scene again for every prompt in BuildPrompt; most mark routines do
        /// nothing while it is null.
        /// </summary>
        private MatchManager _mgr;

        // Cached reflection.
        private static FieldInfo _prizeOwnerField, _selectedPrizesField;
        /// <summary>
        /// Looked up lazily on first use in TargetDebug and kept for later calls.
        /// </summary>
        private static MethodInfo _ftuePermitTargetMethod;
        /// <summary>
        /// Looked up lazily in EnsureDamageSourceDistributing and kept for later calls.
        /// </summary>
        private static MethodInfo _damageSrcEventMethod;
        /// <summary>
        /// Resolved once when the type initialises. If the field isn't found, this is null,
        /// _damageEval stays null and RebuildDamageOptions builds no damage options.
        /// </summary>
        private static readonly FieldInfo DamageEvaluatorField =
            AccessTools.Field(typeof(ReparentDamageMenu), "constraintEvaluator");
        /// <summary>
        /// Read by DamageWaitingForServer; if the field isn't found the wait check always reports
        /// false.
        /// </summary>
        private static readonly FieldInfo DamageWaitingField =
            AccessTools.Field(typeof(ReparentDamageMenu), "isWaitingForUpdate");

        // Board zones searched for an option's card when reading its detail lines.
        private static readonly BattleBoardReader.Zone[] _readZones = new BattleBoardReader.Zone[]
        {
            BattleBoardReader.Zone.MyActive,
            BattleBoardReader.Zone.MyBench,
            BattleBoardReader.Zone.OppActive,
            BattleBoardReader.Zone.OppBench,
            BattleBoardReader.Zone.MyDiscard
        };

        /// <summary>
        /// Registers this screen as the static instance the Harmony postfixes forward to.
        /// </summary>
        public BattlePromptScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// Creates the screen and patches the game. If RunSelectionRequest isn't found it returns
        /// before any other patch, so no prompt ever reaches this screen; the other hooks only log
        /// when their targets aren't found.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new BattlePromptScreen(router);

            // Postfix on the opener: it runs after the game has built the handler, so __result
            // carries that handler.
            var run = AccessTools.Method(typeof(SelectionOverlayOpener), "RunSelectionRequest");
            if (run == null)
            {
                Log.Error("BattlePromptScreen: SelectionOverlayOpener.RunSelectionRequest not found");
                return;
            }
            harmony.Patch(run, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(BattlePromptScreen), nameof(RunSelectionRequest_Postfix))));

            var menuPlacement = AccessTools.Method(
                typeof(ReparentDamageMenu),
                "ReactToSuccessfulPlacement");
            // Only this postfix ever sets _damageDropLanded, so without it every finished drop
            // reaches OnDamagePlacementEnded as unlanded.
            if (menuPlacement != null)
            {
                harmony.Patch(
                    menuPlacement,
                    postfix: new HarmonyMethod(
                        AccessTools.Method(
                            typeof(BattlePromptScreen),
                            nameof(ReactToSuccessfulPlacement_Postfix))));
            }
            else
            {
                Log.Error("BattlePromptScreen: ReparentDamageMenu.ReactToSuccessfulPlacement not found");
            }

            // Tutorial damage drops: retry a parked counter drop once the tutorial unblocks the tray.
            var dragWindow = AccessTools.Method(typeof(FTUEMatchManager), "DragDamageBlockCards");
            if (dragWindow != null)
            {
                harmony.Patch(dragWindow,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(BattlePromptScreen), nameof(DragDamageBlockCards_Postfix))));
            }
            else
            {
                Log.Warn("BattlePromptScreen: FTUEMatchManager.DragDamageBlockCards not found — tutorial damage drops rely on the unblock hook");
            }

            // A tray counter released from its drag block also retries a parked drop.
            var focusBlock = AccessTools.Method(typeof(Card3D), "FocusBlockDrag");
            if (focusBlock != null)
            {
                harmony.Patch(focusBlock,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(BattlePromptScreen), nameof(FocusBlockDrag_Postfix))));
            }
            else
            {
                Log.Warn("BattlePromptScreen: Card3D.FocusBlockDrag not found — tutorial damage drops rely on the coach hook");
            }

            // Repeatable damage effects reopen the same menu after each confirm; re-announce it.
            var unlimited = AccessTools.Method(typeof(ReparentDamageMenu), "UnlimitedConfirm");
            if (unlimited != null)
            {
                harmony.Patch(unlimited,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(BattlePromptScreen), nameof(UnlimitedConfirm_Postfix))));
            }
            else
            {
                Log.Warn("BattlePromptScreen: ReparentDamageMenu.UnlimitedConfirm not found — repeatable damage effects won't re-announce");
            }

            Log.Info("BattlePromptScreen installed");
        }

        // A damage counter landed on a Pokémon: report it and rebuild the options.
        private static void ReactToSuccessfulPlacement_Postfix(
            ReparentDamageMenu __instance,
            Card3D placedDamage,
            ICardPlacementReceiver receiver)
        {
            // Drops from any damage menu other than the current prompt's are ignored.
            BattlePromptScreen s = _instance;
            if (s == null || !ReferenceEquals(__instance, s._damageMenu))
            {
                return;
            }

            // Flags are set before the follow-up runs, so a placement-ended event arriving
            // afterwards sees the landing and stays silent.
            s._damageDropLanded = true;
            s._damageDropInFlight = false;
            try { s.AfterDamageDropApplied(receiver); }
            catch (Exception e) { Log.Error("BattlePrompt: damage drop follow-up threw: " + e.Message); }
        }

        // Tray unblocked: run a parked retry now.
        private static void DragDamageBlockCards_Postfix()
        {
            // Runs whenever the tutorial changes the tray's drag block; CompleteDamageRetry does
            // nothing unless a retry is parked.
            BattlePromptScreen s = _instance;
            if (s == null || s._damageMenu == null)
            {
                return;
            }

            s.CompleteDamageRetry();
        }

        // A tray counter's drag block was lifted: run a parked retry now.
        private static void FocusBlockDrag_Postfix(Card3D __instance, bool state)
        {
            BattlePromptScreen s = _instance;
            // state true means a block was applied; only a release (false) while a retry is parked
            // is worth acting on.
            if (s == null || state || s._damageMenu == null || s._damageRetry == null)
            {
                return;
            }

            bool inTray;
            // Only counters in this menu's own tray count; any failure reading the tray drops the
            // event.
            try { inTray = s.TrayCounters().Contains(__instance); }
            catch { return; }

            if (inTray)
            {
                s.CompleteDamageRetry();
            }
        }

        // A confirm that reopens the prompt (repeatable effect) — speak the fresh menu, from its top.
        private static void UnlimitedConfirm_Postfix(ReparentDamageMenu __instance)
        {
            // Only the current damage menu's confirm matters; others are ignored.
            BattlePromptScreen s = _instance;
            if (s == null || !ReferenceEquals(__instance, s._damageMenu))
            {
                return;
            }

            try
            {
                // If the confirm closed the prompt, nothing is announced and Tick closes the
                // screen.
                if (!s.IsPromptOpen())
                {
                    return;
                }
                // The Done that led here set _submitted, and Tick reads no keys while it is set,
                // so it is cleared for the reopened menu.
                s._submitted = false;
                s.RebuildDamageOptions();
                // Position and detail lines are reset after the rebuild so reading starts at the
                // first fresh option.
                s._idx = 0;
                s._line = -1;
                s._lines = null;
                s._router.Speech.Say("Ready for the next counter");
                if (s._options.Count > 0)
                {
                    s.SpeakOption(s._idx, interrupt: false);
                }
            }
            catch (Exception e)
            {
                Log.Error("BattlePrompt: unlimited-confirm follow-up threw: " + e.Message);
            }
        }

        /// <summary>
        /// Forwards each opened prompt and logs any exception rather than letting it reach the
        /// game's method.
        /// </summary>
        private static void RunSelectionRequest_Postfix(PlayerSelection selectionRequest, ISelectionRequestHandler __result)
        {
            // Without an instance or a selection request there is nothing to read.
            if (_instance == null || selectionRequest == null)
            {
                return;
            }
            try
            {
                _instance.OnPromptOpened(selectionRequest, __result);
            }
            catch (Exception e)
            {
                Log.Error("BattlePromptScreen.OnPromptOpened threw: " + e.Message);
            }
        }

        private void OnPromptOpened(PlayerSelection sel, ISelectionRequestHandler handler)
        {
            // Attachment menus are handed to BattleScreen with their localized prompt text (empty
            // if resolving fails); this screen takes no part in them.
            AttachmentDistributionSelectionMenu attachMenu = handler as AttachmentDistributionSelectionMenu;
            if (attachMenu != null)
            {
                string locText = "";
                try { locText = attachMenu.DynamicStringProvider.UpdateSelectionLocStrings(
                    sel.variableSelection.GetLocId(), sel.variableSelection.locParams) ?? ""; }
                catch { }
                BattleScreen.BeginAttachSelection(attachMenu, locText);
                return;
            }

            // Fills _question and _options for the handler type; it leaves _options empty for
            // unrecognised prompts.
            BuildPrompt(sel, handler);

            // No valid cards at all: offer a lone Done that dismisses the prompt.
            if (_options.Count == 0 && IsEmptyCardSelection(sel, handler))
            {
                // For example, a question of "Choose a card" becomes "Choose a card. There are no
                // valid cards to choose", with the localized line used when one exists.
                string emptyLine = NoValidCardsMessage();
                _question = string.IsNullOrWhiteSpace(_question)
                    ? emptyLine
                    : _question + ". " + emptyLine;
                // The lone Done submits the empty overlay so the game can move on.
                _options.Add(new Option
                {
                    Name = "Done",
                    IsDone = true,
                    Choose = () => DismissEmptySelection(handler)
                });
            }

            // With still no options the prompt is only spoken and input stays with the current
            // screen; _active is left unchanged.
            if (_options.Count == 0)
            {
                string q = string.IsNullOrWhiteSpace(_question) ? "A choice is required" : _question;
                _router.Speech.Say(q + ". This selection isn't supported yet.", false);
                return; // don't take over input for a selection we can't drive
            }

            // The first prompt activates the screen; a prompt arriving while it is already active
            // only re-announces with the rebuilt options.
            if (!_active)
            {
                _active = true;
                // Behind an open dialogue, activate in the background without announcing.
                if (_router.Active is DialogueScreen)
                {
                    // OnEnter reads this flag during ActivateBackground; the finally clears it
                    // even if activation throws.
                    _deferInitialAnnounce = true;
                    try { _router.ActivateBackground(this); }
                    finally { _deferInitialAnnounce = false; }
                }
                else
                {
                    // Activation makes the router call OnEnter, which announces the prompt.
                    _router.Activate(this);
                }
            }
            else
            {
                Announce();
            }
        }

        /// <summary>
        /// Resets every per-prompt field, then builds options for the first handler type that
        /// matches. The old prompt's state must not leak into the new one.
        /// </summary>
        private void BuildPrompt(PlayerSelection sel, ISelectionRequestHandler handler)
        {
            _handler = handler;
            _options.Clear();
            _lastSpokenParent = null;
            _idx = 0;
            _line = -1;
            _lines = null;
            _submitted = false;
            _marked = 0;
            _target = 0;
            _entityGroup = null;
            _entitySel = null;
            _entityOverlay = null;
            _bacsMenu = null;
            _entityClickMenu = false;
            _entityMin = 0;
            _entityMax = 0;
            _pendingSelectEid = "";
            _pendingSelectParent = "";
            _pendingSelectTicks = 0;
            _pendingChoose = null;
            _prizeMenu = null;
            _prizeMin = 0;
            _prizeMax = 0;
            _boardMenu = null;
            _boardGroup = null;
            _dragMenu = null;
            _dragGroup = null;
            _attachMenu = null;
            _reparentSel = null;
            // Unhooking has to happen before _mgr is replaced below, because it unsubscribes from
            // the old manager's targeting handler.
            UnhookDamagePlacementEnded();
            _damageMenu = null;
            _damageSel = null;
            _damageEval = null;
            _damageSource = null;
            _damageSourceStarted = false;
            _damageDropLanded = false;
            _damageDropInFlight = false;
            _damageRetry = null;
            _damageTargetEid = "";
            _damageInit.Reset();
            _attachHolding = false;
            _attachReceiver = null;
            _attachEnergy = null;
            _attachInit.Reset();
            // Fetched fresh for every prompt; the mark routines and damage hooks all go through
            // it.
            _mgr = MatchManager.GetInstanceFromScene();

            _question = "";
            // Only BattleMenu handlers supply a question; otherwise the builders fill in a default
            // when _question is still blank.
            BattleMenu battleMenu = handler as BattleMenu;
            if (battleMenu != null)
            {
                try
                {
                    // The same localized string the game would show, built from the selection's
                    // loc id and parameters; null becomes empty.
                    _question = battleMenu.DynamicStringProvider.UpdateSelectionLocStrings(
                        sel.variableSelection.GetLocId(), sel.variableSelection.locParams) ?? "";
                }
                catch
                {
                    _question = "";
                }
            }

            // First match wins. Prize and text prompts accept any selection shape; the others also
            // need the matching selection type.
            PrizeCardSelectionMenu prize = handler as PrizeCardSelectionMenu;
            if (prize != null)
            {
                BuildPrizeOptions(prize);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            TextSelectionOverlay text = handler as TextSelectionOverlay;
            if (text != null)
            {
                BuildTextOptions(text);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            EntitySelectionOverlay entity = handler as EntitySelectionOverlay;
            if (entity != null && sel.variableSelection is EntitySelection es)
            {
                BuildEntityOptions(entity, es);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            BoardSelectionMenu board = handler as BoardSelectionMenu;
            if (board != null && sel.variableSelection is EntitySelection bs)
            {
                BuildBoardOptions(board, bs);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            ActivePromotionDragMenu drag = handler as ActivePromotionDragMenu;
            if (drag != null && sel.variableSelection is EntitySelection ds)
            {
                BuildActiveDragOptions(drag, ds);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            AttachmentDistributionSelectionMenu attach =
                handler as AttachmentDistributionSelectionMenu;
            if (attach != null && sel.variableSelection is ReparentSelection rs)
            {
                BuildAttachOptions(attach, rs);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            ReparentDamageMenu damageMenu = handler as ReparentDamageMenu;
            if (damageMenu != null && sel.variableSelection is DamageSelection ds2)
            {
                BuildDamageOptions(damageMenu, ds2);
                LogPromptDiagnostics(sel, handler);
                return;
            }
            ActionSelectionOverlay actionMenu = handler as ActionSelectionOverlay;
            if (actionMenu != null && sel.variableSelection is ActionSelection acts)
            {
                BuildActionOptions(actionMenu, acts, sel);
                LogPromptDiagnostics(sel, handler);
                return;
            }

            // An unrecognised handler leaves _options empty, and OnPromptOpened then reports the
            // prompt as unsupported.
            LogPromptDiagnostics(sel, handler);
        }

        // One-line log of what the game asked for and which options were built.
        private void LogPromptDiagnostics(PlayerSelection sel, ISelectionRequestHandler handler)
        {
            // Purely for the log; the whole walk is guarded because any of the game's nested
            // collections may be null.
            try
            {
                VariableSelection vs = sel.variableSelection;
                // Counts of -1 in the log mean that collection was null.
                string shape = "n/a";
                string extra = "";
                if (vs is EntitySelection es && es.selectionGroups != null)
                {
                    // One "valid / max / min" entry per group, e.g. "[3 valid / max 1 / min 1]".
                    shape = "[" + string.Join(", ", es.selectionGroups.Select(
                        g => string.Format("{0} valid / max {1} / min {2}",
                            g?.validOptions?.Count ?? -1, g?.maxAmount, g?.minAmount))) + "]";

                    // Card names with their parents, across all groups.
                    IEnumerable<string> names = es.selectionGroups
                        .Where(g => g != null)
                        .SelectMany(g => g.validOptions)
                        .Select(o => ResolveName(o.cardAddress.entityID)
                            + "@" + (string.IsNullOrEmpty(o.parentEntityID)
                                ? "-" : ResolveName(o.parentEntityID)));
                    // Each option is logged as name@parent, with "-" when it has no parent.
                    extra = string.Format(" total={0}/{1} opts=[{2}]",
                        es.totalMinAmount, es.totalMaxAmount, string.Join(", ", names));
                }
                else if (vs is ReparentSelection rs)
                {
                    shape = string.Format("reparentOptions={0} min/max={1}/{2} unlimited={3}",
                        rs.reparentOptions?.Count ?? -1, rs.minReparentedOptions,
                        rs.maxReparentedOptions, rs.unlimitedReparent);
                }
                else if (vs is DamageSelection dmg)
                {
                    shape = string.Format("to={0} from={1} movable={2}/{3} perTarget={4}/{5} targets={6}/{7}",
                        dmg.toDamageSelections?.Count ?? -1, dmg.fromDamageSelections?.Count ?? -1,
                        dmg.minMovableDamageTotal, dmg.maxMovableDamageTotal,
                        dmg.minRecvDamageSingle, dmg.maxRecvDamageSingle,
                        dmg.minTargetSelectionCount, dmg.maxTargetSelectionCount);
                }
                else if (vs is ActionSelection act)
                {
                    List<ActionOption> opts = act.options ?? new List<ActionOption>();
                    shape = string.Format("actions={0} energyFill={1} opts=[{2}]",
                        opts.Count, act.energyFillDisplayMode,
                        string.Join(", ", opts.Select(
                            o => o.actionSourceID + "@" + ResolveName(o.parentEntityID)
                                + (o.isSelectable ? "" : " (not selectable)"))));
                }
                // The built count and question show what this screen made of the request.
                Log.Info(string.Format(
                    "BattlePrompt: handler={0} method={1} selType={2} groups={3}{4} built={5} q='{6}'",
                    handler?.GetType().Name ?? "null",
                    (vs == null ? (VariableSelectionSettings.SelectionMethod?)null : vs.selectionMethod),
                    vs?.GetType().Name, shape, extra, _options.Count, _question));
            }
            catch (Exception e)
            {
                Log.Error("BattlePrompt: diagnostics threw: " + e.Message);
            }
        }

        // An entity prompt whose groups offer no valid option at all.
        private static bool IsEmptyCardSelection(PlayerSelection sel, ISelectionRequestHandler handler)
        {
            // Only plain entity overlays qualify. A selection with no groups at all also counts as
            // empty, because All over an empty list is true.
            if (!(handler is EntitySelectionOverlay)) return false;
            if (!(sel.variableSelection is EntitySelection es) || es.selectionGroups == null) return false;
            return es.selectionGroups.All(g => g?.validOptions == null || g.validOptions.Count == 0);
        }

        private string NoValidCardsMessage()
        {
            // A blank localization falls back to the English sentence.
            string loc = LocalizationHook.Get("battle_select_no_valid_cards");
            return string.IsNullOrWhiteSpace(loc) ? "There are no valid cards to choose" : loc;
        }

        private void DismissEmptySelection(ISelectionRequestHandler handler)
        {
            // Marked submitted first so Tick stops reading keys while the overlay closes.
            _submitted = true;
            try { (handler as EntitySelectionOverlay)?.SubmitClicked(); }
            catch (Exception e) { Log.Error("BattlePrompt: dismiss empty selection threw: " + e.Message); }
        }

        // Prize selection: one option per prize card, unnamed (they're face down), plus Done when
        // more than one may be taken.
        private void BuildPrizeOptions(PrizeCardSelectionMenu prize)
        {
            // A prize menu without a group produces no options, so the prompt is reported
            // unsupported.
            SelectionGroup group = prize.OnlyGroup;
            if (group == null) return;

            _prizeMenu = prize;
            PrizeController ctrl = ReadPrizeOwner(prize);
            ReadOnlyCollection<EntityOption> opts = group.validOptions;
            int n = opts.Count;
            // A max below 1 is treated as 1, and a min of -1 means "same as max". For example, max
            // 2 and min -1 give a fixed count of 2.
            _prizeMax = group.maxAmount >= 1 ? group.maxAmount : 1;
            _prizeMin = group.minAmount != -1 ? group.minAmount : _prizeMax;
            _target = _prizeMax;

            for (int i = 0; i < n; i++)
            {
                // A copy for the closure; capturing i itself would leave every option with the
                // final loop value.
                int idx = i;
                // The card is looked up through the prize owner by the option's slot index and may
                // be null; IsOptionSelected then can't show it as selected.
                Card3D card = ctrl?.GetPrivateCardAtIndex(opts[idx].cardAddress.index);
                _options.Add(new Option { Name = "Prize card", Card = card, Choose = () => MarkPrize(prize, idx) });
            }
            // Done only when more than one prize may be taken or none is required. A single
            // prize (min and max 1) submits on its first mark.
            if (_prizeMax > 1 || _prizeMin < 1)
            {
                // Done checks the bounds in SubmitPrize before submitting.
                _options.Add(new Option { Name = "Done", IsDone = true, Choose = () => SubmitPrize(prize) });
            }

            // Default question when the game supplied none, e.g. "Take 2 prize cards".
            if (string.IsNullOrWhiteSpace(_question))
            {
                _question = _prizeMax > 1
                    ? string.Format("Take {0} prize cards", _prizeMax)
                    : "Take a prize card";
            }
        }

        private void MarkPrize(PrizeCardSelectionMenu prize, int optionIndex)
        {
            SelectionGroup group = prize.OnlyGroup;
            // Rejects stale indices if the group has changed since the options were built.
            if (group == null || optionIndex < 0 || optionIndex >= group.validOptions.Count) return;

            PrizeController ctrl = ReadPrizeOwner(prize);
            Card3D card = ctrl?.GetPrivateCardAtIndex(group.validOptions[optionIndex].cardAddress.index);
            if (card == null) { _router.Speech.Say("Couldn't take that prize"); return; }

            // The selected-prize list is counted before and after the click, because the click may
            // add, remove or refuse a mark.
            int before = ReadSelectedPrizes(prize).Count;
            // The card's override click listener is what a mouse click would fire; the reflected
            // TryMarkCardSelected call is only used when there is none.
            IOverrideCardClickListener click = card.Interactions != null ? card.Interactions.OverrideClickListener : null;
            if (click != null)
            {
                try { click.OnCardClicked(card, false); }
                catch (Exception e) { Log.Error("BattlePrompt prize click threw: " + e.Message); }
            }
            else
            {
                // Fallback: mark the card through the menu's own TryMarkCardSelected.
                try
                {
                    typeof(PrizeCardSelectionMenu)
                        .GetMethod("TryMarkCardSelected", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.Invoke(prize, new object[] { card, false });
                }
                catch (Exception e) { Log.Error("BattlePrompt prize mark threw: " + e.Message); }
            }

            // Compare the selected-prize list to see whether a mark was added or removed.
            int after = ReadSelectedPrizes(prize).Count;
            // For example, with max 3 and 1 marked, the next mark speaks "Prize selected, 2 of 3;
            // choose 1 more".
            _marked = after;
            if (after > before)
            {
                // A fixed-count selection submits itself once the last prize is marked.
                if (_prizeMin == _prizeMax && after >= _prizeMax)
                {
                    _submitted = true; // selection complete
                    prize.SubmitSelection();
                    return;
                }
                _router.Speech.Say(string.Format("Prize selected, {0} of {1}", after, _prizeMax)
                    + (after < _prizeMax ? string.Format("; choose {0} more", _prizeMax - after) : ""));
            }
            else if (after < before)
            {
                _router.Speech.Say(string.Format("Prize deselected, {0} selected", after));
            }
            else
            {
                // An unchanged count at the maximum means the limit blocked the mark; otherwise
                // the click had no effect.
                _router.Speech.Say(after >= _prizeMax ? "Already taken the maximum" : "Couldn't take that prize");
            }
        }

        private void SubmitPrize(PrizeCardSelectionMenu prize)
        {
            // Checks the bounds against the menu's own list rather than _marked, so marks made
            // outside this screen also count.
            int marked = ReadSelectedPrizes(prize).Count;
            if (marked < _prizeMin)
            {
                _router.Speech.Say(string.Format("Choose at least {0}; you have {1}", _prizeMin, marked));
                return;
            }
            if (marked > _prizeMax)
            {
                _router.Speech.Say("Too many selected");
                return;
            }
            _submitted = true;
            prize.SubmitSelection();
        }

        /// <summary>
        /// Reads the private current-prize-owner field, resolving and caching it on first use; any
        /// failure yields null.
        /// </summary>
        private static PrizeController ReadPrizeOwner(PrizeCardSelectionMenu prize)
        {
            try
            {
                if (_prizeOwnerField == null)
                {
                    _prizeOwnerField = typeof(PrizeCardSelectionMenu)
                        .GetField("_currentPrizeOwner", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                return _prizeOwnerField?.GetValue(prize) as PrizeController;
            }
            catch { return null; }
        }

        /// <summary>
        /// A shared empty result for ReadSelectedPrizes; callers only count it or search it.
        /// </summary>
        private static readonly List<Card3D> _noPrizes = new List<Card3D>();
        /// <summary>
        /// Reads the private selected-prize list, resolving and caching the field on first use; on
        /// any failure it returns _noPrizes.
        /// </summary>
        private static List<Card3D> ReadSelectedPrizes(PrizeCardSelectionMenu prize)
        {
            try
            {
                if (_selectedPrizesField == null)
                {
                    _selectedPrizesField = typeof(PrizeCardSelectionMenu)
                        .GetField("_selectedPrizes", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                return (_selectedPrizesField?.GetValue(prize) as List<Card3D>) ?? _noPrizes;
            }
            catch { return _noPrizes; }
        }

        // Entity overlay: the valid cards are the options; marking targets the card and Done submits.
        private void BuildEntityOptions(EntitySelectionOverlay overlay, EntitySelection esel)
        {
            // With no groups nothing is built and the prompt is reported unsupported. Options
            // cover every group, but _entityGroup keeps only the first.
            if (esel.selectionGroups.Count == 0) return;

            _entityOverlay = overlay;
            _entitySel = esel;
            _entityGroup = esel.selectionGroups[0];
            _bacsMenu = overlay as BoardAttachedCardSelectionMenu;
            // Both click-driven menu types set this, but only BoardAttachedCardSelectionMenu fills
            // _bacsMenu, which picks between the two branches below.
            _entityClickMenu = _bacsMenu != null || overlay is AttachedCardSelectionMenu;
            _entityMin = esel.totalMinAmount < 0 ? 0 : esel.totalMinAmount;
            _entityMax = esel.totalMaxAmount < 1 ? 1 : esel.totalMaxAmount;
            // Used only for the count; entity marks submit on their own only when _entityMax is 1.
            _target = _entityMax;

            if (_entityClickMenu && _bacsMenu == null)
            {
                // Attached cards in an AttachedCardSelectionMenu: one option per card name and
                // parent, covering every matching card, ordered by parent.
                Dictionary<(string, string), List<string>> groups = new Dictionary<(string, string), List<string>>();
                // Keys are kept in first-seen order so the sort below has a stable base.
                List<(string, string)> groupOrder = new List<(string, string)>();
                foreach (SelectionGroup g in esel.selectionGroups)
                {
                    if (g == null) continue;
                    foreach (EntityOption o in g.validOptions)
                    {
                        string eid = o.cardAddress.entityID;
                        string parent = o.parentEntityID ?? "";
                        string cardName = ResolveName(eid);
                        (string, string) key = (cardName, parent);
                        if (!groups.TryGetValue(key, out List<string> stack))
                        {
                            stack = new List<string>();
                            groups[key] = stack;
                            groupOrder.Add(key);
                        }
                        stack.Add(eid);
                    }
                }
                // OrderBy is stable, so options sharing a parent keep their first-seen order.
                // Parents sort by raw entity id, not by name, and options with no parent (empty
                // key) come first.
                foreach ((string, string) key in groupOrder.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    string cardName = key.Item1;
                    string parentEid = key.Item2;
                    // ResolveParentName returns null for an unknown parent, which keeps
                    // SpeakOption from prefixing one.
                    string parent = !string.IsNullOrEmpty(parentEid) ? ResolveParentName(parentEid) : null;
                    // Per-iteration copies for the Choose closure.
                    string capturedName = cardName;
                    string stackParent = parentEid;
                    List<string> eids = groups[key];
                    // StackEids makes OptionLabel speak available and selected counts for the
                    // whole stack.
                    _options.Add(new Option
                    {
                        Name = cardName,
                        Parent = parent,
                        Eid = eids[0],
                        StackEids = eids,
                        Choose = () => MarkAttachedHandStack(capturedName, stackParent, eids)
                    });
                }
            }
            else if (_entityClickMenu)
            {
                // Board-attached cards: one option per card, ordered by parent.
                List<(string, Option)> attached = new List<(string, Option)>();
                // One option per attached card, tagged with its parent id for sorting; null
                // parents sort as empty.
                foreach (SelectionGroup g in esel.selectionGroups)
                {
                    if (g == null) continue;
                    foreach (EntityOption o in g.validOptions)
                    {
                        CardAddress addr = o.cardAddress;
                        string parentEid = o.parentEntityID;
                        string cardName = ResolveName(addr.entityID);
                        string parent = !string.IsNullOrEmpty(parentEid) ? ResolveParentName(parentEid) : null;
                        attached.Add((parentEid ?? "", new Option
                        {
                            Name = cardName,
                            Parent = parent,
                            Eid = addr.entityID,
                            Choose = () => MarkEntity(addr, cardName, parentEid)
                        }));
                    }
                }
                // A stable ordinal sort groups cards by parent and keeps each parent's cards in
                // selection order.
                attached = attached
                    .OrderBy(a => a.Item1, StringComparer.Ordinal)
                    .ToList();
                foreach ((string, Option) a in attached)
                {
                    _options.Add(a.Item2);
                }
            }
            else
            {
                // One option per card name; marking picks the next selectable card of that name.
                Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
                // Cards with the same resolved name share one option, in first-seen order. Cards
                // with no resolvable name all group under "card".
                List<string> groupOrder = new List<string>();
                foreach (SelectionGroup g in esel.selectionGroups)
                {
                    if (g == null) continue;
                    foreach (EntityOption o in g.validOptions)
                    {
                        string eid = o.cardAddress.entityID;
                        string name = ResolveName(eid);
                        if (!groups.TryGetValue(name, out List<string> stack))
                        {
                            stack = new List<string>();
                            groups[name] = stack;
                            groupOrder.Add(name);
                        }
                        stack.Add(eid);
                    }
                }
                // Eid holds the first card only, for detail reading; marking finds the actual card
                // by name.
                foreach (string name in groupOrder)
                {
                    string capturedName = name;
                    _options.Add(new Option
                    {
                        Name = name,
                        Eid = groups[name][0],
                        StackEids = groups[name],
                        Choose = () => MarkStackOption(capturedName)
                    });
                }
            }

            // Done appears only when more than one card may be picked; with a max of 1 the first
            // successful mark submits.
            if (_entityMax > 1)
            {
                _options.Add(new Option { Name = "Done", IsDone = true, Choose = SubmitEntity });
            }
            // For example, min 2 and max 2 give "Choose 2 cards"; min 0 and max 3 give "Choose up
            // to 3 cards".
            if (string.IsNullOrWhiteSpace(_question))
            {
                _question = _entityMax > 1
                    ? (_entityMin == _entityMax
                        ? string.Format("Choose {0} cards", _entityMax)
                        : string.Format("Choose up to {0} cards", _entityMax))
                    : "Choose a card";
            }
        }

        /// <summary>
        /// ResolveName's "card" fallback is treated like no name, so options never carry a
        /// meaningless parent label.
        /// </summary>
        private static string ResolveParentName(string parentEntityID)
        {
            string parent = ResolveName(parentEntityID);
            return string.IsNullOrEmpty(parent) || parent == "card" ? null : parent;
        }

        /// <summary>
        /// Marks or unmarks one card through the targeting handler, then announces the change. A
        /// board-attached card that doesn't take may instead be deferred to Tick.
        /// </summary>
        private void MarkEntity(CardAddress addr, string label, string parentEid = null)
        {
            if (_entityOverlay == null || _mgr == null) return;
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            if (targeting == null) return;

            // The totals before and after are compared to tell a mark from an unmark.
            int prev = TotalSelected();
            // A card that was already selected and doesn't act is an unmark attempt, so it is
            // never deferred.
            bool wasSelected = IsSelectedEid(addr.entityID);

            // Fresh placement context so selectability checks see the live entity set.
            try { targeting.RefreshPlacementContext(); }
            catch (Exception e) { Log.Error("BattlePrompt: RefreshPlacementContext threw: " + e.Message); }

            Card3D card;
            // Click-driven menus target the board card itself; other overlays prefer the
            // tutorial's focus or a staged copy.
            if (_entityClickMenu)
            {
                card = _mgr.GetCard(addr.entityID);
            }
            else
            {
                // Prefer the tutorial's focused card, then the menu-staged instance of this card.
                Card3D focused = FTUEMatchManager.Instance != null ? FTUEMatchManager.Instance.focusedCard : null;
                card = ResolveSelectionCard(addr, focused);
            }
            // Nothing more to do without a card; the entity id goes to the log.
            if (card == null) { _router.Speech.Say("Couldn't select that card"); Log.Info("BattlePrompt entity: card null eid=" + addr.entityID); return; }

            // A staged card is swapped for the one its owner offers for targeting.
            card = ResolveTargetableCard(card);

            bool acted = false;
            try
            {
                // The reusable click-release initiator makes the targeting act like a plain click
                // on the card.
                acted = targeting.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
            }
            catch (Exception e) { Log.Error("BattlePrompt: TryTargetCard threw: " + e.Message); }

            // When targeting does nothing, the reason data from TargetDebug is appended.
            Log.Info("BattlePrompt entity eid=" + addr.entityID + " clickMenu=" + _entityClickMenu +
                     " acted=" + acted + " wasSelected=" + wasSelected + " owner=" + (card.owner?.GetType().Name ?? "null") +
                     (acted ? "" : " [" + TargetDebug(card) + "]"));

            // A board-attached card that didn't take is retried from Tick once its parent's
            // stack is showing.
            if (!acted && !wasSelected && _bacsMenu != null && !string.IsNullOrEmpty(parentEid))
            {
                // TickPendingEnergySelect picks this up on the next Tick and returns before any
                // key handling.
                _pendingSelectEid = addr.entityID;
                _pendingSelectParent = parentEid ?? "";
                _pendingSelectTicks = 0;
                Log.Info("BattlePrompt entity: deferring select of " + addr.entityID + " on parent " + parentEid);
                return;
            }

            // Reached for non-deferred results, including failures, which speak a "couldn't"
            // message.
            AnnounceSelectionResult(prev, label, acted);
        }

        /// <summary>
        /// Compares TotalSelected with prev. For example, prev 1, now 2, max 3 speaks "Selected X,
        /// 2 of 3 chosen"; an equal count speaks a failure worded by whether targeting acted.
        /// </summary>
        private void AnnounceSelectionResult(int prev, string nm, bool acted)
        {
            int now = TotalSelected();
            _marked = now;
            if (now > prev)
            {
                // Single-pick dialogs submit immediately.
                if (_entityMax == 1)
                {
                    // A single-pick prompt submits as soon as its one mark lands, with no Done
                    // option.
                    _submitted = true;
                    _entityOverlay?.SubmitClicked();
                    return;
                }
                _router.Speech.Say(string.Format("Selected {0}, {1} of {2} chosen", nm, now, _entityMax));
            }
            else if (now < prev)
            {
                _router.Speech.Say(string.Format("Deselected {0}, {1} chosen", nm, now));
            }
            else
            {
                _router.Speech.Say(acted ? "Couldn't change that selection" : "Couldn't select that card");
            }
        }

        // Deferred board-attached selection: bring the parent's stack into view (return to the
        // tiny board, or click the parent), then retry targeting the card. Gives up after 120 ticks.
        private void TickPendingEnergySelect()
        {
            // Without a manager or a pending card, the pending state is cleared and nothing is
            // retried.
            if (_mgr == null || string.IsNullOrEmpty(_pendingSelectEid))
            {
                _pendingSelectEid = "";
                _pendingSelectParent = "";
                return;
            }
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            // Refreshed every attempt so selectability reflects the current board.
            try { targeting?.RefreshPlacementContext(); } catch { }

            // The retry waits until the menu is distributing from the wanted parent.
            if (_bacsMenu != null && !string.IsNullOrEmpty(_pendingSelectParent))
            {
                // The endpoint id of the stack currently shown, or null if none is showing or
                // reading fails.
                string showing = null;
                try
                {
                    showing = (_bacsMenu.GetAttachmentDistributor() as ICardDistributor)
                        ?.CurrentDistributingEndpoint?.EndpointID;
                }
                catch { }
                if (showing != _pendingSelectParent)
                {
                    // Only every 8th tick acts (ticks 0, 8, 16 …), giving the previous click or
                    // return time to take effect.
                    if (_pendingSelectTicks % 8 == 0)
                    {
                        if (!string.IsNullOrEmpty(showing))
                        {
                            // Another stack is showing: return to the tiny board first.
                            try { _bacsMenu.ReturnCardsInSelectionModeToTinyBoard(); }
                            catch (Exception e) { Log.Error("BattlePrompt: return-to-board threw: " + e.Message); }
                        }
                        else
                        {
                            // With no stack showing, clicking the parent opens its stack.
                            Card3D owner = _mgr.GetCard(_pendingSelectParent);
                            if (owner != null)
                            {
                                NativeClick(owner);
                            }
                        }
                    }
                    // The counter is shared with the targeting attempts below, so about 120 Tick
                    // calls in total pass before the attempt is abandoned.
                    if (++_pendingSelectTicks >= 120) FailPendingSelect();
                    return;
                }
            }

            // Same targeting as MarkEntity, now that the parent's stack is showing.
            int prev = TotalSelected();
            Card3D card = _mgr.GetCard(_pendingSelectEid);
            if (card != null)
            {
                card = ResolveTargetableCard(card);
            }
            bool acted = false;
            if (card != null && targeting != null)
            {
                try { acted = targeting.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false); }
                catch (Exception e) { Log.Error("BattlePrompt: deferred TryTargetCard threw: " + e.Message); }
            }
            if (acted)
            {
                // The spoken name comes from the option whose Eid matches, falling back to "card".
                string nm = _options.FirstOrDefault(o => o.Eid == _pendingSelectEid)?.Name ?? "card";
                _pendingSelectEid = "";
                _pendingSelectParent = "";
                AnnounceSelectionResult(prev, nm, true);
                return;
            }
            // A failed attempt counts toward the same 120-tick limit.
            if (++_pendingSelectTicks >= 120) FailPendingSelect();
        }

        /// <summary>
        /// Clears the pending state so Tick resumes normal input, and tells the user.
        /// </summary>
        private void FailPendingSelect()
        {
            Log.Info("BattlePrompt entity: deferred select timed out for " + _pendingSelectEid +
                     " (parent " + _pendingSelectParent + ")");
            _pendingSelectEid = "";
            _pendingSelectParent = "";
            _router.Speech.Say("Couldn't select that energy");
        }

        /// <summary>
        /// Fires the override click listener if there is one, else the standard one. It returns
        /// true when a listener ran, not when the click changed anything.
        /// </summary>
        private bool NativeClick(Card3D card)
        {
            CardInteractions interactions = card.Interactions;
            if (interactions == null) return false;
            try
            {
                if (interactions.OverrideClickListener != null)
                {
                    interactions.OverrideClickListener.OnCardClicked(card, false);
                    return true;
                }
                if (interactions.CardClickListener != null)
                {
                    interactions.CardClickListener.OnCardClicked(card, false);
                    return true;
                }
            }
            catch (Exception e) { Log.Error("BattlePrompt: NativeClick threw: " + e.Message); }
            return false;
        }

        /// <summary>
        /// Only entity prompts answer; with no entity selection every id reads as unselected.
        /// </summary>
        private bool IsSelectedEid(string eid)
        {
            return _entitySel != null && _entitySel.selectionGroups.Any(
                g => g.selectedOptions.Any(s => s.entityID == eid));
        }

        // A card is ready to click once it has stopped animating and, if the tutorial focuses it,
        // its focus has taken effect.
        private static bool IsSettledForClick(Card3D card)
        {
            // Both checks are guarded; if either throws, the card is treated as ready.
            if (card == null)
            {
                return false;
            }

            try
            {
                if (card.positioner != null && card.positioner.isAnimating)
                {
                    return false;
                }

                Card3D focused = (FTUEMatchManager.Instance != null
                    ? FTUEMatchManager.Instance.focusedCard : null);
                // A card the tutorial focuses but whose focus hasn't applied yet would likely not
                // accept the click.
                if (focused != null && ReferenceEquals(focused, card) && !card.cardFocused)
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
        /// Only one action can wait; a newer one replaces it, and Tick clears it before running it.
        /// </summary>
        private void ArmPendingChoose(Action retry)
        {
            _pendingChoose = retry;
        }

        // Why a TryTargetCard did nothing: targeting context, tutorial focus and permissions.
        private string TargetDebug(Card3D card)
        {
            // Only builds a log string; failures in any part come back as "debug-threw:" text.
            try
            {
                CardTargetingHandler th = _mgr?.TargetingHandler;
                string ctx = th != null ? th.CurrentContextLabel : "no-mgr";
                bool anyTargetable = th != null && th.AreAnyCardsTargetable;
                FTUEMatchManager ftue = FTUEMatchManager.Instance;
                if (ftue == null)
                {
                    return string.Format("ctx={0} anyTargetable={1} ftue=off", ctx, anyTargetable);
                }
                string focused = ftue.focusedCard == null ? "null" : ftue.focusedCard.entityID;
                bool ftuePermits;
                try
                {
                    if (_ftuePermitTargetMethod == null)
                    {
                        _ftuePermitTargetMethod = typeof(FTUEMatchManager).GetMethod(
                            "DoesFTUEPermitCardTargetability", BindingFlags.Instance | BindingFlags.NonPublic);
                    }
                    // If the tutorial method isn't found or throws, the card is logged as
                    // permitted.
                    ftuePermits = _ftuePermitTargetMethod == null
                        || (bool)_ftuePermitTargetMethod.Invoke(ftue, new object[] { card });
                }
                catch { ftuePermits = true; }
                return string.Format("ctx={0} anyTargetable={1} focused={2} blockDrag={3} ftuePermits={4}",
                    ctx, anyTargetable, focused, card.blockDrag, ftuePermits);
            }
            catch (Exception e)
            {
                return "debug-threw:" + e.Message;
            }
        }

        /// <summary>
        /// Targets the next selectable card with this name and announces the new total. Moving
        /// cards are retried from Tick.
        /// </summary>
        private void MarkStackOption(string name)
        {
            if (_entityOverlay == null || _mgr == null) return;
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            if (targeting == null) return;

            int prev = TotalSelected();

            try { targeting.RefreshPlacementContext(); }
            catch (Exception e) { Log.Error("BattlePrompt: RefreshPlacementContext threw: " + e.Message); }

            // A null card means no unselected targetable card of this name is left.
            Card3D card = FindSelectableTop(name);
            if (card != null && !IsSettledForClick(card))
            {
                // Still moving: retry from Tick.
                ArmPendingChoose(() => MarkStackOption(name));
                return;
            }
            // The user hears the current count so they know how many are chosen.
            if (card == null)
            {
                _router.Speech.Say(string.Format("No more {0} to choose, {1} of {2} chosen", name, TotalSelected(), _entityMax));
                Log.Info(string.Format("BattlePrompt stack: no targetable front for '{0}' selected={1}/{2}", name, TotalSelected(), _entityMax));
                return;
            }

            bool acted = false;
            try
            {
                acted = targeting.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
            }
            catch (Exception e) { Log.Error("BattlePrompt: stack TryTargetCard threw: " + e.Message); }

            Log.Info(string.Format("BattlePrompt stack '{0}' acted={1} top={2}", name, acted, card.entityID) +
                     (acted ? "" : " [" + TargetDebug(card) + "]"));
            // The result speaks, or submits a single pick, like MarkEntity.
            AnnounceSelectionResult(prev, name, acted);
        }

        // Target the first unselected card of the stack that the game accepts.
        private void MarkAttachedHandStack(string name, string parentEid, List<string> eids)
        {
            // Tries each card of the stack in order until one accepts targeting.
            if (_entityOverlay == null || _mgr == null) return;
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            if (targeting == null) return;

            int prev = TotalSelected();

            try { targeting.RefreshPlacementContext(); }
            catch (Exception e) { Log.Error("BattlePrompt: RefreshPlacementContext threw: " + e.Message); }

            bool acted = false;
            string usedEid = "";
            // Already-selected cards are skipped, so repeated Enters work down the stack.
            foreach (string eid0 in eids)
            {
                if (IsSelectedEid(eid0))
                {
                    continue;
                }

                Card3D card = _mgr.GetCard(eid0);
                if (card == null) continue;

                card = ResolveTargetableCard(card);
                // The first moving card stops the whole attempt and re-runs it from Tick, even if
                // later cards are settled.
                if (!IsSettledForClick(card))
                {
                    // Still moving: retry from Tick.
                    ArmPendingChoose(() => MarkAttachedHandStack(name, parentEid, eids));
                    return;
                }

                try
                {
                    acted = targeting.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
                }
                catch (Exception e) { Log.Error("BattlePrompt: attached TryTargetCard threw: " + e.Message); }

                if (acted)
                {
                    usedEid = eid0;
                    break;
                }
            }

            Log.Info(string.Format("BattlePrompt attached '{0}' parent={1} acted={2} eid={3} selected={4}/{5}",
                name, parentEid, acted, usedEid, TotalSelected(), _entityMax));
            // Nothing acted and the count is unchanged: every card is taken or refused.
            if (!acted && TotalSelected() == prev)
            {
                _router.Speech.Say(string.Format("No more {0} to choose, {1} of {2} chosen", name, TotalSelected(), _entityMax));
                return;
            }

            AnnounceSelectionResult(prev, name, acted);
        }

        // An unselected card named `name` that can be targeted, from the selection owners first and
        // then the overlay's hand. The tutorial's focused card wins; otherwise the first one found.
        private Card3D FindSelectableTop(string name)
        {
            // skipped holds the first match, used when the tutorial's focused card isn't among the
            // candidates.
            Card3D focused = (FTUEMatchManager.Instance != null ? FTUEMatchManager.Instance.focusedCard : null);
            Card3D skipped = null;
            try
            {
                // Scans the scene for every selection owner on each call.
                foreach (SelectionCardOwner owner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None))
                {
                    // Owners whose held cards already count as selected are passed over.
                    if (owner == null || owner.AreHeldCardsConsideredSelected) continue;
                    foreach (Card3D card in owner.GetCardsAccessibleForTargeting())
                    {
                        if (card == null || ResolveName(card.entityID) != name || IsSelectedEid(card.entityID)) continue;
                        if (focused != null && ReferenceEquals(card, focused)) return card;
                        if (skipped == null) skipped = card;
                    }
                }
                // The overlay's hand is searched only when no selection owner had a match.
                if (skipped != null) return skipped;
                IHandProvider provider = _entityOverlay as IHandProvider;
                HandController hand = provider != null ? provider.Hand : null;
                if (hand != null)
                {
                    foreach (Card3D card in hand.GetCardsAccessibleForTargeting())
                    {
                        if (card == null || ResolveName(card.entityID) != name || IsSelectedEid(card.entityID)) continue;
                        if (focused != null && ReferenceEquals(card, focused)) return card;
                        if (skipped == null) skipped = card;
                    }
                }
            }
            catch (Exception e) { Log.Warn("BattlePrompt: FindSelectableTop threw: " + e.Message); }
            return skipped;
        }

        /// <summary>
        /// Done for entity prompts with a max above 1; the game checks the selection count itself.
        /// </summary>
        private void SubmitEntity()
        {
            if (_entityOverlay == null) return;
            try { _entityOverlay.SubmitClicked(); }
            catch (Exception e) { Log.Error("BattlePrompt: SubmitClicked threw: " + e.Message); }
        }

        // A card held by a selection owner: use it if the owner offers it for targeting, else the
        // owner's targetable card of the same archetype, else the card unchanged.
        private static Card3D ResolveTargetableCard(Card3D card)
        {
            // Only cards held by a selection owner are swapped; any other card is returned
            // unchanged.
            if (!(card.owner is SelectionCardOwner owner))
            {
                return card;
            }

            try
            {
                IEnumerable<Card3D> cards = owner.GetCardsAccessibleForTargeting();
                foreach (Card3D candidate in cards)
                {
                    if (ReferenceEquals(candidate, card))
                    {
                        return card;
                    }
                }

                // int.MinValue marks a card without data, which skips the archetype match.
                int archetype = card.cardDataRow != null ? card.cardDataRow.ArchetypeID : int.MinValue;
                if (archetype != int.MinValue)
                {
                    foreach (Card3D candidate in cards)
                    {
                        if (candidate != null && candidate.cardDataRow != null
                            && candidate.cardDataRow.ArchetypeID == archetype)
                        {
                            return candidate;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("BattlePrompt: ResolveTargetableCard threw: " + e.Message);
            }

            return card;
        }

        // The card to target for an entity option: the tutorial's focused card, else the instance a
        // selection owner holds, else the card at the option's address.
        private Card3D ResolveSelectionCard(CardAddress addr, Card3D focused)
        {
            // The tutorial's focused card wins even when it isn't the option's card.
            if (focused != null)
            {
                return focused;
            }

            foreach (SelectionCardOwner owner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None))
            {
                // Same owner filter as FindSelectableTop.
                if (owner == null || owner.AreHeldCardsConsideredSelected) continue;
                foreach (Card3D owned in owner.GetOwnedCards())
                {
                    if (owned != null && owned.entityID == addr.entityID)
                    {
                        return owned;
                    }
                }
            }

            // The last resort uses the option's full address: entity id, position and index.
            return _mgr == null ? null : _mgr.GetCard(addr.entityID, addr.pos, addr.index);
        }

        // BoardSelectionMenu (e.g. "Choose 1 of your Pokémon"): mark by firing the card's override
        // click listener and submit through the menu's SubmitSelection.
        private void BuildBoardOptions(BoardSelectionMenu board, EntitySelection esel)
        {
            // Only the first group is used; without one the prompt is reported unsupported.
            SelectionGroup group = esel.selectionGroups.Count > 0 ? esel.selectionGroups[0] : null;
            if (group == null) return;

            _boardMenu = board;
            _boardGroup = group;
            // A max below 1 counts as 1, so the first mark completes a single-pick board prompt.
            _target = group.maxAmount < 1 ? 1 : group.maxAmount;

            foreach (EntityOption opt in group.validOptions)
            {
                string eid = opt.cardAddress.entityID;
                _options.Add(new Option { Name = ResolveName(eid), Choose = () => MarkBoard(eid), Eid = eid });
            }
            if (string.IsNullOrWhiteSpace(_question))
            {
                _question = _target > 1 ? string.Format("Choose {0} Pokémon", _target) : "Choose a Pokémon";
            }
        }

        /// <summary>
        /// Clicks the Pokémon through its override listener, then either submits, notices the
        /// prompt closed, or reports progress.
        /// </summary>
        private void MarkBoard(string entityID)
        {
            if (_boardMenu == null || _boardGroup == null || _mgr == null) return;

            Card3D card = _mgr.GetCard(entityID);
            IOverrideCardClickListener click =
                (card != null && card.Interactions != null) ? card.Interactions.OverrideClickListener : null;
            if (card == null || click == null)
            {
                Log.Warn("BattlePrompt board: no override click listener for " + entityID + " (card=" +
                         (card == null ? "null" : "found") + ")");
                _router.Speech.Say("Couldn't select that Pokémon");
                return;
            }
            // The click is what marks or unmarks the card in the menu.
            try { click.OnCardClicked(card, false); }
            catch (Exception e) { Log.Error("BattlePrompt board select threw: " + e.Message); }

            Log.Info("BattlePrompt board select eid=" + entityID + " marked=" + _boardGroup.selectedOptions.Count +
                     " open=" + IsPromptOpen());

            // If the click itself closed the prompt, the selection is treated as done.
            if (!IsPromptOpen()) { _submitted = true; return; }
            _marked = _boardGroup.selectedOptions.Count;
            // For example, target 2 with 1 marked speaks "Selected, 1 of 2; choose 1 more";
            // reaching 2 submits.
            if (_marked >= _target)
            {
                _submitted = true;                       // selection complete
                TrySubmitBoard();
            }
            else
            {
                _router.Speech.Say(string.Format("Selected, {0} of {1}; choose {2} more", _marked, _target, _target - _marked));
            }
        }

        /// <summary>
        /// Calls the menu's private SubmitSelection, looking it up again on every call; nothing
        /// happens if it isn't found.
        /// </summary>
        private void TrySubmitBoard()
        {
            try
            {
                MethodInfo submit = typeof(BoardSelectionMenu).GetMethod("SubmitSelection", BindingFlags.NonPublic | BindingFlags.Instance);
                submit?.Invoke(_boardMenu, null);
            }
            catch (Exception e) { Log.Error("BattlePrompt board submit threw: " + e.Message); }
        }

        // Attacks / abilities: one option per action, chosen by index on the overlay.
        private void BuildActionOptions(ActionSelectionOverlay overlay, ActionSelection asel, PlayerSelection sel)
        {
            // Without the card database, the match info or any options, nothing is built and the
            // prompt is reported unsupported.
            CardDatabaseManager db = CardDatabaseManager.instance;
            MatchInfo matchInfo = NetworkMatchController.currentMatchInfo;
            if (db == null || matchInfo == null || asel.options == null) return;

            // A non-zero display mode means the prompt shows energy, so costs are spoken too.
            bool showCost = asel.energyFillDisplayMode != 0;
            // The originating card's name; it prefixes the question and hides parent labels that
            // merely repeat it.
            string owner = ResolveName(sel.originCardEntityID); // the card these actions are on
            for (int i = 0; i < asel.options.Count; i++)
            {
                ActionOption o = asel.options[i];
                // Entries with a non-numeric source id, no data row or no matching action are
                // skipped.
                if (o == null || !int.TryParse(o.actionSourceID, out int sourceID)) continue;
                CardActionDataRow row = db.TryGetActionFromDatabase(sourceID);
                CardAction action = matchInfo.GetAction(o.actionGUID) as CardAction;
                if (row == null || action == null) continue;

                // The original index, not the option position, so skipped entries don't shift
                // which action the overlay selects.
                int idx = i;
                // The parent name is shown only when it differs from the owner, e.g. an action
                // that belongs to an attached card.
                string part = ResolveParentName(o.parentEntityID) ?? "";
                _options.Add(new Option
                {
                    Name = ActionOptionLabel(row, action, showCost),
                    Parent = part.Length > 0 && part != owner ? part : null,
                    Eid = o.parentEntityID,
                    Choose = () => { _submitted = true; overlay.SelectOption(idx); }
                });
            }
            // The owner prefix is skipped when the name resolved only to "card".
            if (string.IsNullOrWhiteSpace(_question)) _question = "Choose an attack";
            // Say which card the actions belong to.
            if (owner != "card") _question = owner + ". " + _question;
        }

        // "Name, cost, N damage. Effect text", using the action's override name/body when it has one.
        private static string ActionOptionLabel(CardActionDataRow row, CardAction action, bool showCost)
        {
            // The override name is used when the action has one, otherwise the data row name, and
            // finally the action's own name when both are blank.
            string name = string.IsNullOrEmpty(action.overrideNameLocID)
                ? row.Name
                : LocalizationHook.Get(action.overrideNameLocID) ?? row.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = action.actionName;
            }

            // The body follows the same override rule; a blank body leaves only the head.
            string body = string.IsNullOrEmpty(action.overrideBodyLocID)
                ? row.Text ?? ""
                : LocalizationHook.Get(action.overrideBodyLocID) ?? "";

            // For example, name "A", no cost and Damage "30" with body "Does B." gives "A, 30
            // damage. Does B" once the trailing period is trimmed.
            List<string> parts = new List<string> { CardText.SpeakIcons(name).Trim() };
            if (showCost)
            {
                string cost = BattleBoardReader.EnergyCostWords(row.Cost);
                if (cost.Length > 0) parts.Add(cost);
            }
            if (!string.IsNullOrEmpty(row.Damage))
            {
                parts.Add(row.Damage + " damage");
            }
            // Cost words are added only when showCost is set and they are non-empty.
            string head = string.Join(", ", parts);
            body = CardText.SpeakIcons(body).Trim().TrimEnd('.');
            return body.Length > 0 ? head + ". " + body : head;
        }

        // New Active Pokémon: target the chosen card so the game's auto-placement moves it to the
        // Active spot.
        private void BuildActiveDragOptions(ActivePromotionDragMenu menu, EntitySelection esel)
        {
            // Only the first group is used; without one the prompt is reported unsupported.
            SelectionGroup group = esel.selectionGroups.Count > 0 ? esel.selectionGroups[0] : null;
            if (group == null) return;

            _dragMenu = menu;
            _dragGroup = group;
            _target = group.maxAmount < 1 ? 1 : group.maxAmount;

            foreach (EntityOption opt in group.validOptions)
            {
                string eid = opt.cardAddress.entityID;
                _options.Add(new Option { Name = ResolveName(eid), Choose = () => MarkActiveDrag(eid), Eid = eid });
            }
            if (string.IsNullOrWhiteSpace(_question)) _question = "Choose a Pokémon to switch to the Active spot";
        }

        /// <summary>
        /// Targets the chosen Pokémon so the game's auto-placement can promote it. Success is
        /// judged only by whether the prompt closes.
        /// </summary>
        private void MarkActiveDrag(string entityID)
        {
            if (_dragMenu == null || _mgr == null) return;
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            Card3D focused = FTUEMatchManager.Instance != null ? FTUEMatchManager.Instance.focusedCard : null;
            // The tutorial's focused card overrides the chosen option.
            Card3D card = focused ?? _mgr.GetCard(entityID);

            try { targeting.RefreshPlacementContext(); }
            catch (Exception e) { Log.Error("BattlePrompt activeDrag refresh threw: " + e.Message); }

            // Cards that aren't targetable are never handed to TryTargetCard.
            bool targetable = card != null && targeting.IsCardTargetable(card);
            bool ok = false;
            if (card != null && targetable)
            {
                try
                {
                    ok = targeting.TryTargetCard(
                        card,
                        ClickReleaseAutoPlacementInitiator.ReusableInitiator,
                        false);
                }
                catch (Exception e) { Log.Error("BattlePrompt activeDrag TryTargetCard threw: " + e.Message); }
            }

            Log.Info("BattlePrompt activeDrag eid=" + entityID + " focused=" + (focused == null ? "null" : focused.entityID) +
                     " " + string.Format("targetable={0} ok={1} autoSupported={2} open={3}",
                     targetable, ok, _dragMenu.IsAutoPlacementSupported, IsPromptOpen()));

            // The prompt closing means the switch went through.
            if (!IsPromptOpen()) { _submitted = true; return; }

            // Still open: clear any target left held so nothing stale lands later.
            if (ok)
            {
                // A target held after a failed switch could land later, so it is cleared first.
                try { targeting.ClearTarget(); }
                catch (Exception e) { Log.Error("BattlePrompt activeDrag ClearTarget threw: " + e.Message); }
            }
            _router.Speech.Say("Couldn't switch to that Pokémon");
        }

        // Energy attachment: first an energy type, then the Pokémon to attach it to; Done finishes.
        private void BuildAttachOptions(AttachmentDistributionSelectionMenu menu, ReparentSelection rsel)
        {
            // Starts at the energy piles without speaking; OnPromptOpened announces afterwards.
            _attachMenu = menu;
            _reparentSel = rsel;
            _target = 0;                 // never auto-submit; Done handles the finish
            ShowAttachEnergyPiles(false);
        }

        // Step 1: one pile per unattached energy type, plus Done.
        private void ShowAttachEnergyPiles(bool announce = true)
        {
            // The first step of the attachment flow. It also forgets the energy type chosen
            // before.
            _options.Clear();
            _attachEnergyName = null;

            if (_reparentSel != null)
            {
                // Group the unattached energies by name, keeping first-seen order.
                Dictionary<string, List<string>> piles = new Dictionary<string, List<string>>();
                List<string> order = new List<string>();
                foreach (ReparentOption o in _reparentSel.reparentOptions)
                {
                    // Options that already have a new parent are attached, so they are left out of
                    // the piles.
                    if (o == null || string.IsNullOrEmpty(o.entityID) || !string.IsNullOrEmpty(o.newParentEntityID)) continue;
                    string name = ResolveName(o.entityID);
                    if (!piles.TryGetValue(name, out List<string> stack))
                    {
                        stack = new List<string>();
                        piles[name] = stack;
                        order.Add(name);
                    }
                    stack.Add(o.entityID);
                }
                foreach (string name in order)
                {
                    string captured = name;
                    _options.Add(new Option
                    {
                        Name = name,
                        StackEids = piles[name],
                        Choose = () => PickUpAttachEnergy(captured)
                    });
                }
            }
            // Done is always present, even with no piles left.
            _options.Add(new Option { Name = "Done", IsDone = true, Choose = DoneAttach });
            // The list is replaced, so reading starts at its top.
            _idx = 0;
            _question = "Attach energy to your Pokémon, or Done";
            if (announce) Announce();
        }

        /// <summary>
        /// Remembers the type for later lookups, then moves to the receiver step.
        /// </summary>
        private void PickUpAttachEnergy(string name)
        {
            _attachEnergyName = name;
            ShowAttachReceivers();
        }

        // Step 2: the Pokémon that can receive this energy, plus Back.
        private void ShowAttachReceivers()
        {
            // Lists the Pokémon the menu accepts for one energy of the chosen type, plus Back.
            _options.Clear();
            Card3D energy = AvailableAttachEnergy(_attachEnergyName);
            // The count uses the same filter as AvailableAttachEnergy and appears in the question.
            int remaining = CountAvailableEnergy(_attachEnergyName);

            if (energy != null && _attachMenu != null && _mgr != null)
            {
                try { _mgr.TargetingHandler?.RefreshPlacementContext(); }
                catch (Exception e) { Log.Error("BattlePrompt attach refresh threw: " + e.Message); }
                // Only receivers that are Card3D instances become options.
                var candidates = _attachMenu.ValidPlacementReceivers(energy)
                    .Select(r => r as Card3D)
                    .Where(c => c != null);
                // While the tutorial governs the match, only receivers it permits are listed.
                if (FTUEHook.FtueGovernsMatch(_mgr) && FTUEMatchManager.Instance != null)
                {
                    candidates = candidates.Where(SafeFtuePermits);
                }
                foreach (Card3D c in candidates)
                {
                    string eid = c.entityID;
                    _options.Add(new Option
                    {
                        Name = ResolveName(eid),
                        Eid = eid,
                        Choose = () => AttachHeldEnergyTo(eid)
                    });
                }
            }
            // Back returns to the piles and announces them.
            _options.Add(new Option { Name = "Back", Choose = () => ShowAttachEnergyPiles(announce: true) });
            _idx = 0;
            // For example, with two of the chosen type left it asks "Attach X to which Pokémon? 2
            // left."
            _question = string.Format("Attach {0} to which Pokémon? {1} left.",
                _attachEnergyName ?? "energy", remaining);
            Announce();
        }

        /// <summary>
        /// A new lookup at choose time; if the energy ran out, the flow returns to the piles.
        /// </summary>
        private void AttachHeldEnergyTo(string receiverEid)
        {
            if (_attachMenu == null || _mgr == null) return;

            Card3D energy = AvailableAttachEnergy(_attachEnergyName);
            if (energy == null) { _router.Speech.Say("No energy left to attach"); ShowAttachEnergyPiles(announce: true); return; }
            Card3D target = _mgr.GetCard(receiverEid);
            if (target == null) { _router.Speech.Say("Couldn't find that Pokémon"); return; }
            StartAttachHold(energy, target);
        }

        // An unattached energy of type `name`: the tutorial's focused card if it qualifies, else the
        // first matching option.
        private Card3D AvailableAttachEnergy(string name)
        {
            // Returns an unattached energy of type name, or of any type when name is null.
            if (_mgr == null || _reparentSel == null) return null;

            // The tutorial's focused card is used only if it is itself an unattached option of the
            // right type.
            Card3D panel = FTUEMatchManager.Instance != null ? FTUEMatchManager.Instance.focusedCard : null;
            if (panel != null
                && _reparentSel.reparentOptions.Any(r => r != null && r.entityID == panel.entityID
                    && string.IsNullOrEmpty(r.newParentEntityID))
                && (name == null || ResolveName(panel.entityID) == name))
            {
                return panel;
            }

            foreach (ReparentOption r in _reparentSel.reparentOptions)
            {
                if (r == null || string.IsNullOrEmpty(r.entityID) || !string.IsNullOrEmpty(r.newParentEntityID)) continue;
                if (name != null && ResolveName(r.entityID) != name) continue;
                return _mgr.GetCard(r.entityID);
            }
            return null;
        }

        /// <summary>
        /// Counts unattached options with the same filter AvailableAttachEnergy uses.
        /// </summary>
        private int CountAvailableEnergy(string name)
        {
            if (_reparentSel == null) return 0;
            int n = 0;
            foreach (ReparentOption r in _reparentSel.reparentOptions)
            {
                if (r == null || string.IsNullOrEmpty(r.entityID) || !string.IsNullOrEmpty(r.newParentEntityID)) continue;
                if (name != null && ResolveName(r.entityID) != name) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// A throwing tutorial check counts as permitted, so the receiver stays listed.
        /// </summary>
        private bool SafeFtuePermits(Card3D c)
        {
            try { return FTUEMatchManager.Instance.DoesFTUEPermitCardReceivability(c); }
            catch { return true; }
        }

        // Pick up the energy now; Tick drops it on the chosen Pokémon a couple of ticks later.
        private void StartAttachHold(Card3D energy, Card3D target)
        {
            // Picks the energy up with the keyboard initiator and chooses the receiver. Tick then
            // arms the drop.
            if (_mgr == null) return;
            CardTargetingHandler targeting = _mgr.TargetingHandler;

            // An untargetable energy sends the flow back to the piles before anything is picked
            // up.
            if (!targeting.IsCardTargetable(energy))
            {
                _router.Speech.Say("Can't attach that energy now");
                ShowAttachEnergyPiles(announce: true);
                return;
            }

            // The initiator is reset before each pickup so no earlier receiver carries over.
            _attachInit.Reset();
            if (!targeting.TryTargetCard(energy, _attachInit, false))
            {
                _router.Speech.Say("Couldn't pick up that energy");
                ShowAttachEnergyPiles(announce: true);
                return;
            }
            _attachEnergy = energy;
            _attachReceiver = target;
            // The receiver is chosen right after the pickup; TickAttachCommit sets it again on
            // each tick.
            _attachInit.SetChosen(target);
            _attachHolding = true;
            _attachTicks = 0;
            _router.Speech.Say("Attaching to " + ResolveName(target.entityID));
        }

        /// <summary>
        /// StartAttachHold sets the counter to 0. The first Tick raises it to 1; the second raises
        /// it to 2 and arms the drop, then returns to the piles if the prompt is still open.
        /// </summary>
        private void TickAttachCommit()
        {
            // A lost manager or receiver abandons the hold.
            if (_mgr == null || _attachReceiver == null) { CancelAttachHold(); return; }

            _attachInit.SetChosen(_attachReceiver);
            if (++_attachTicks >= 2)
            {
                _attachInit.ArmPlacement();
                _attachHolding = false;
                _attachReceiver = null;
                _attachEnergy = null;
                if (IsPromptOpen())
                {
                    ShowAttachEnergyPiles(announce: true);
                }
            }
        }

        /// <summary>
        /// Drops any held energy, clears the hold and returns to the piles while the prompt is
        /// open.
        /// </summary>
        private void CancelAttachHold()
        {
            try { _mgr?.TargetingHandler.ClearTarget(); }
            catch (Exception e) { Log.Error("BattlePrompt attach cancel threw: " + e.Message); }
            _attachInit.Reset();
            _attachHolding = false;
            _attachReceiver = null;
            _attachEnergy = null;
            if (IsPromptOpen())
            {
                ShowAttachEnergyPiles(announce: true);
            }
        }

        // Done: complete the attachment through the menu's CompleteReparentingAction.
        private void DoneAttach()
        {
            // Finishes through the menu's private CompleteReparentingAction. Its first parameter
            // is passed the enum value whose underlying number is 0.
            if (_attachMenu == null) return;
            _submitted = true;
            try
            {
                MethodInfo complete = typeof(AttachmentDistributionSelectionMenu)
                    .GetMethod("CompleteReparentingAction", BindingFlags.NonPublic | BindingFlags.Instance);
                if (complete != null)
                {
                    Type completion = complete.GetParameters()[0].ParameterType;
                    complete.Invoke(_attachMenu, new[] { Enum.ToObject(completion, 0) });
                }
            }
            catch (Exception e) { Log.Error("BattlePrompt attach Done threw: " + e.Message); }
        }

        // Damage counters: when moving, first the Pokémon to take damage from, then the Pokémon to
        // put it on; valid choices come from the menu's constraint evaluator.
        private void BuildDamageOptions(ReparentDamageMenu menu, DamageSelection ds)
        {
            // Reads the menu's evaluator by reflection and resets the move state, then builds
            // source or receiver options.
            _damageMenu = menu;
            _damageSel = ds;
            // Without the evaluator, RebuildDamageOptions builds nothing and the prompt is
            // reported unsupported.
            _damageEval = DamageEvaluatorField?.GetValue(menu) as MatchLogic.ReparentDamageConstraintEvaluator;
            if (_damageEval == null)
            {
                Log.Error("BattlePrompt: couldn't read ReparentDamageMenu.constraintEvaluator — damage options unavailable");
            }
            _damageSource = null;
            _damageSourceStarted = false;
            _damageDropLanded = false;
            _damageDropInFlight = false;
            _damageRetry = null;

            // A move that is already distributing from a Pokémon continues from it.
            string started = CurrentDamageSourceId();
            // A move already distributing from a real endpoint continues from it; an empty id or
            // "NewDC" doesn't count as a source.
            if (ds.fromDamageSelections.Count > 0 && !string.IsNullOrEmpty(started) && started != "NewDC")
            {
                _damageSource = started;
            }

            // Subscribes before any drop so ended and targetability events can be seen.
            HookDamagePlacementEnded();

            // Only Done ends this prompt.
            _target = 0;                 // never auto-submit; Done handles the finish
            RebuildDamageOptions();
            // For example, max 1 on a put-on prompt gives "Put 1 damage counter on your opponent's
            // Pokémon".
            if (string.IsNullOrWhiteSpace(_question))
                _question = IsDamageMove
                    ? "Move damage counters from one Pokémon to another"
                    : string.Format("Put {0} damage counter{1} on your opponent's Pokémon",
                        ds.maxMovableDamageTotal,
                        ds.maxMovableDamageTotal == 1 ? "" : "s");
        }

        /// <summary>
        /// True when the selection has any source entries; then a source must be picked before
        /// receivers.
        /// </summary>
        private bool IsDamageMove { get { return _damageSel != null && _damageSel.fromDamageSelections.Count > 0; } }

        /// <summary>
        /// Chooses the step: sources for a move with no source yet, otherwise receivers.
        /// </summary>
        private void RebuildDamageOptions()
        {
            _options.Clear();
            if (_damageSel == null || _damageEval == null) return;

            if (IsDamageMove && _damageSource == null)
            {
                BuildDamageSourceOptions();
            }
            else
            {
                BuildDamageTargetOptions();
            }
        }

        /// <summary>
        /// Lists the Pokémon that still have damage to move; Done is added only once the minimum is
        /// met.
        /// </summary>
        private void BuildDamageSourceOptions()
        {
            if (_damageEval == null) return;

            // Duplicate source ids are removed so each Pokémon appears once.
            List<string> sources = _damageEval.GetCardsWithDistributableDamage(CurrentDamageSourceId()).Distinct().ToList();
            // The tutorial may force one particular source.
            string focusedEid = FtueForcedCardEid();
            // A forced source narrows the list only when it is actually a valid source.
            if (focusedEid != null && sources.Contains(focusedEid))
            {
                sources = new List<string> { focusedEid };
            }
            // A single source is chosen silently.
            if (sources.Count == 1)
            {
                // ChooseDamageSource sets _damageSource before rebuilding, so the rebuild goes to
                // receivers and doesn't loop back here.
                ChooseDamageSource(sources[0], announce: false);
                return;
            }

            foreach (string eid in sources)
            {
                string captured = eid;
                _options.Add(new Option
                {
                    Name = "Move damage from " + ResolveName(eid),
                    Eid = eid,
                    Choose = () => ChooseDamageSource(captured)
                });
            }
            // The evaluator decides when Done may be offered.
            if (_damageEval.AreMinimumConstraintsSatisfied())
            {
                _options.Add(new Option { Name = "Done", IsDone = true, Choose = SubmitDamage });
            }
        }

        /// <summary>
        /// Sets the source and moves to the receiver step. Distribution isn't started yet;
        /// PlaceDamage does that on the first drop.
        /// </summary>
        private void ChooseDamageSource(string eid, bool announce = true)
        {
            string focusedEid = FtueForcedCardEid();
            // The tutorial's focused card replaces the choice when it is a valid source.
            if (focusedEid != null && focusedEid != eid && _damageEval != null
                && _damageEval.GetCardsWithDistributableDamage(null).Contains(focusedEid))
            {
                eid = focusedEid;
            }
            _damageRetry = null;
            _damageSource = eid;
            // Cleared so the next PlaceDamage starts distribution from the new source.
            _damageSourceStarted = false;
            RebuildDamageOptions();
            _idx = 0;
            _line = -1;
            _lines = null;
            if (announce)
            {
                _router.Speech.Say("Move damage from " + ResolveName(eid) + " to which Pokémon?");
                if (_options.Count > 0) SpeakOption(_idx, false);
            }
        }

        // Start distributing from the chosen source by clicking it, if the game isn't already;
        // when it is and the tutorial governs the match, re-fire the source-changed event.
        private bool EnsureDamageSourceDistributing()
        {
            // Returns whether the game is now distributing from _damageSource; a false return
            // makes PlaceDamage refuse the drop.
            if (_damageSource == null || _mgr == null || _damageMenu == null) return false;
            Card3D source = _mgr.GetCard(_damageSource);
            if (source == null) return false;

            // A different or empty current endpoint means the source has to be clicked.
            if (CurrentDamageSourceId() != _damageSource)
            {
                // Only a distribute-on-click listener starts distribution; anything else would open
                // the card viewer.
                if (!(source.Interactions?.OverrideClickListener is DistributeDamageFromCardOnClick))
                {
                    Log.Warn("BattlePrompt: " + _damageSource + " click is inspect (already distributed), not distributing — would open the card viewer");
                    return false;
                }
                // The click is checked afterwards by reading the current endpoint again.
                NativeClick(source);
                if (CurrentDamageSourceId() != _damageSource)
                {
                    Log.Warn("BattlePrompt: couldn't start damage distribution from " + _damageSource);
                    return false;
                }
                _damageSourceStarted = true;
                Log.Info("BattlePrompt damage: distributed source " + _damageSource
                         + ", tray counters now " + TrayCounters().Count);
                return true;
            }
            // Already distributing: marked started without a click.
            _damageSourceStarted = true;

            if (FTUEHook.FtueGovernsMatch(_mgr) && FTUEMatchManager.Instance != null)
            {
                try
                {
                    if (_damageSrcEventMethod == null)
                    {
                        _damageSrcEventMethod = typeof(ReparentDamageMenu).GetMethod(
                            "TriggerOnDamageDistributionSourceChangedEvent",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                    }
                    // Invoked with the source card and true, so the tutorial sees the source
                    // change again.
                    _damageSrcEventMethod?.Invoke(_damageMenu, new object[] { source, true });
                    Log.Info("BattlePrompt: re-fired FTUE damage-distribution event for " + source.entityID);
                }
                catch (Exception e) { Log.Error("BattlePrompt: damage source event threw: " + e.Message); }
            }
            return true;
        }

        // Back: offer the damage sources again.
        private void BackToDamageSources()
        {
            // Forgets the source and any parked drop, then re-reads the question and the first
            // source.
            _damageRetry = null;
            _damageSource = null;
            RebuildDamageOptions();
            _idx = 0;
            _line = -1;
            _lines = null;
            if (!string.IsNullOrWhiteSpace(_question))
            {
                _router.Speech.Say(_question);
            }
            if (_options.Count > 0)
            {
                SpeakOption(_idx, false);
            }
        }

        /// <summary>
        /// Lists the Pokémon the evaluator accepts for the current source, plus Back and Done when
        /// they apply.
        /// </summary>
        private void BuildDamageTargetOptions()
        {
            _options.Clear();
            if (_damageSel == null || _damageEval == null) return;
            // With a source picked the damage is moved; otherwise it is put on.
            bool fromBoard = _damageSource != null;

            // A null source asks for put-on receivers; ids are de-duplicated.
            foreach (string eid in _damageEval.GetEntityIDsForValidDamageReceivers(_damageSource).Distinct())
            {
                string captured = eid;
                _options.Add(new Option
                {
                    Name = (fromBoard ? "Move damage to " : "Put damage on ") + ResolveName(eid),
                    Eid = eid,
                    Choose = () => PlaceDamage(captured)
                });
            }
            // Back to the sources only while there is damage left to move.
            if (fromBoard && _damageEval.GetCardsWithDistributableDamage(CurrentDamageSourceId()).Any())
            {
                // Back appears only during a move and only while some Pokémon still has damage to
                // move.
                _options.Add(new Option { Name = "Back", Choose = BackToDamageSources });
            }
            if (_damageEval.AreMinimumConstraintsSatisfied())
            {
                _options.Add(new Option { Name = "Done", IsDone = true, Choose = SubmitDamage });
            }
        }

        /// <summary>
        /// Drops one tray counter on targetEid. Order of checks: drop in flight, menu waiting,
        /// source started, receiver present, counter available and targetable. Only then is the
        /// drop armed.
        /// </summary>
        private void PlaceDamage(string targetEid)
        {
            if (_damageMenu == null || _mgr == null) return;
            // A second Enter during a drop is ignored without speech.
            if (_damageDropInFlight)
            {
                return;
            }
            if (DamageWaitingForServer())
            {
                _router.Speech.Say("Waiting for the game");
                return;
            }
            // Only moves need a started source; put-on prompts skip this step.
            if (IsDamageMove && _damageSource != null && !_damageSourceStarted
                && !EnsureDamageSourceDistributing())
            {
                _router.Speech.Say("Couldn't lift damage from that Pokémon");
                return;
            }

            // Card3D is used as the placement receiver here.
            ICardPlacementReceiver receiver = _mgr.GetCard(targetEid);
            if (receiver == null) { _router.Speech.Say("Can't put damage there"); return; }

            // While the tutorial guides the drag, an unavailable counter is waited for rather than refused.
            bool coachGuided = FTUEHook.DragDamageCoachActive
                || (FTUEHook.FtueGovernsMatch(_mgr)
                    && FTUEMatchManager.Instance != null
                    && FTUEMatchManager.Instance.blockInputs);

            // The next counter, or null when the tray is empty or the tutorial's focused counter
            // isn't in it.
            Card3D pickup = NextDamageCounter();
            if (pickup == null)
            {
                if (coachGuided)
                {
                    // Retried when the tutorial unblocks a tray counter.
                    _damageRetry = () => PlaceDamage(targetEid);
                    // The parked call runs from the unblock hooks or the targetability event.
                    return;
                }
                _router.Speech.Say("No damage counter to move");
                return;
            }
            CardTargetingHandler targeting = _mgr.TargetingHandler;
            // The same wait-or-refuse rule as above, for a counter that exists but can't be
            // targeted yet.
            if (!targeting.IsCardTargetable(pickup))
            {
                if (coachGuided)
                {
                    _damageRetry = () => PlaceDamage(targetEid);
                    return;
                }
                _router.Speech.Say("Can't move that counter now");
                return;
            }

            // Pick up the counter with the receiver chosen, then arm the drop.
            _damageInit.Reset();
            // The receiver is chosen before the pickup so the initiator knows where to drop.
            _damageInit.SetChosen(receiver);
            bool acted = false;
            // The keyboard initiator takes the place of a mouse drag for the pickup.
            try { acted = targeting.TryTargetCard(pickup, _damageInit, false); }
            catch (Exception e) { Log.Error("BattlePrompt: damage TryTargetCard threw: " + e.Message); }

            Log.Info("BattlePrompt damage pickup: counter=" + pickup.entityID + " target=" + targetEid + " acted=" + acted);
            // A failed pickup leaves the initiator clean for the next try.
            if (!acted)
            {
                _damageInit.Reset();
                _router.Speech.Say("Can't move that counter now");
                return;
            }

            // The in-flight flag is set before the drop is armed, so a landing reported during
            // arming still clears it.
            _damageTargetEid = targetEid;
            _damageDropLanded = false;
            _damageDropInFlight = true;
            _damageInit.ArmPlacement();
        }

        // The tray counter to pick up next: the tutorial's focused counter while it guides the
        // drag, otherwise the first one.
        private Card3D NextDamageCounter()
        {
            // The tray is read fresh on each call.
            List<Card3D> trayCounters = TrayCounters();
            if (trayCounters.Count == 0) return null;

            if (FTUEHook.DragDamageCoachActive && FTUEMatchManager.Instance != null)
            {
                Card3D focused = FTUEMatchManager.Instance.focusedCard;
                // While the drag coach is active only its focused counter is used; without one, no
                // counter is available.
                if (focused == null) return null;
                foreach (Card3D counter in trayCounters)
                {
                    if (ReferenceEquals(counter, focused)) return counter;
                }
                return null;
            }
            // Outside the coach the first counter in the tray is taken.
            return trayCounters[0];
        }

        private List<Card3D> TrayCounters()
        {
            // Returns a new list on each call, empty when there is no controller or reading fails.
            ReparentDamageController controller =
                _damageMenu != null ? _damageMenu.GetDamageController() : null;
            if (controller == null) return new List<Card3D>();
            try
            {
                return controller.GetDamageCards()
                    .Where(c => c != null).ToList();
            }
            catch (Exception e)
            {
                Log.Error("BattlePrompt: GetDamageCards threw: " + e.Message);
                return new List<Card3D>();
            }
        }

        /// <summary>
        /// The endpoint the damage controller is distributing from, or null.
        /// </summary>
        private string CurrentDamageSourceId()
        {
            try { return _damageMenu?.GetDamageController()?.CurrentDistributingEndpoint?.EndpointID; }
            catch { return null; }
        }

        // After a counter lands: rebuild the options and say where the damage now stands.
        private void AfterDamageDropApplied(ICardPlacementReceiver receiver)
        {
            // A landed drop makes any parked retry stale.
            _damageRetry = null;

            string targetEid = _damageTargetEid;
            try
            {
                // The game's receiver wins over the stored target when it has an id.
                if (receiver is Card3D target && !string.IsNullOrEmpty(target.entityID))
                {
                    targetEid = target.entityID;
                }
            }
            catch
            {
            }

            // Nothing is spoken after the prompt has closed.
            if (_damageMenu == null || !IsPromptOpen()) return;

            RebuildDamageOptions();
            _idx = 0;
            _line = -1;
            _lines = null;
            // The summary is spoken first, then the first option of the rebuilt list.
            _router.Speech.Say(DamageDropSummary(targetEid));
            if (_options.Count > 0) SpeakOption(_idx, false);
        }

        /// <summary>
        /// For example, a final entry with newDamageCounters 3 gives "X has 30 damage."; with no
        /// entry, "Moved damage to X".
        /// </summary>
        private string DamageDropSummary(string eid)
        {
            string name = ResolveName(eid);
            try
            {
                DamageSelectionFinal final = _damageSel?.finalDamageSelections
                    .FirstOrDefault(f => f.entityID == eid);
                if (final != null) return string.Format("{0} has {1} damage.", name, final.newDamageCounters * 10);
            }
            catch
            {
            }

            return "Moved damage to " + name;
        }

        // A drop that ended without landing: say so and refresh the options.
        private void OnDamagePlacementEnded()
        {
            // Ends not started by a drop of this screen are ignored.
            if (!_damageDropInFlight)
            {
                return;
            }

            _damageDropInFlight = false;
            // A landed drop was already reported by the placement postfix.
            if (_damageDropLanded)
            {
                return;
            }

            try
            {
                // The initiator is reset even when the prompt has closed.
                _damageInit.Reset();
                if (!IsPromptOpen())
                {
                    return;
                }

                RebuildDamageOptions();
                _idx = 0;
                _line = -1;
                _lines = null;
                _router.Speech.Say("Couldn't place the counter there");
                if (_options.Count > 0)
                {
                    SpeakOption(_idx, false);
                }
            }
            catch (Exception e)
            {
                Log.Error("BattlePrompt: damage cancel follow-up threw: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the retry before running it so the call can park a new one.
        /// </summary>
        private void CompleteDamageRetry()
        {
            Action retry = _damageRetry;
            if (retry == null)
            {
                return;
            }

            _damageRetry = null;
            // A retry is dropped without running if the prompt has closed.
            try { if (IsPromptOpen()) retry(); }
            catch (Exception e) { Log.Error("BattlePrompt: damage retry threw: " + e.Message); }
        }

        /// <summary>
        /// Reads the menu's private waiting flag; a missing field, a non-bool value or an exception
        /// all count as not waiting.
        /// </summary>
        private bool DamageWaitingForServer()
        {
            try
            {
                return _damageMenu != null
                    && DamageWaitingField?.GetValue(_damageMenu) is bool waiting
                    && waiting;
            }
            catch { return false; }
        }

        /// <summary>
        /// Subscribes to the current manager's targeting handler once per hook cycle.
        /// </summary>
        private void HookDamagePlacementEnded()
        {
            if (_damagePlacementEndedHooked || _mgr == null) return;
            try
            {
                _mgr.TargetingHandler.OnPlacementEvaluationEnded += OnDamagePlacementEnded;
                _mgr.TargetingHandler.OnTargetabilityEvaluated += OnDamageTargetabilityEvaluated;
                _damagePlacementEndedHooked = true;
            }
            catch (Exception e) { Log.Error("BattlePrompt: placement-ended subscribe threw: " + e.Message); }
        }

        /// <summary>
        /// Unsubscribes from _mgr's handler; the hooked flag is cleared even if that throws.
        /// </summary>
        private void UnhookDamagePlacementEnded()
        {
            if (!_damagePlacementEndedHooked) return;
            try
            {
                if (_mgr != null)
                {
                    _mgr.TargetingHandler.OnPlacementEvaluationEnded -= OnDamagePlacementEnded;
                    _mgr.TargetingHandler.OnTargetabilityEvaluated -= OnDamageTargetabilityEvaluated;
                }
            }
            catch { }
            _damagePlacementEndedHooked = false;
        }

        /// <summary>
        /// Any targetability evaluation for this damage menu runs a parked drop.
        /// </summary>
        private void OnDamageTargetabilityEvaluated(ITargetCardPlacementContext context)
        {
            if (_damageRetry == null || _damageMenu == null) return;
            // Events for other placement contexts are ignored.
            if (!ReferenceEquals(context, _damageMenu)) return;
            CompleteDamageRetry();
        }

        /// <summary>
        /// Backspace or Escape: drops the parked retry and any held counter, then rebuilds if the
        /// prompt is open.
        /// </summary>
        private void CancelDamageHold()
        {
            _damageRetry = null;
            _damageDropInFlight = false;
            try { _mgr?.TargetingHandler.ClearTarget(); }
            catch (Exception e) { Log.Error("BattlePrompt: damage cancel threw: " + e.Message); }
            _damageInit.Reset();
            if (IsPromptOpen()) RebuildDamageOptions();
        }

        // The card the tutorial focuses, while it governs the match.
        private string FtueForcedCardEid()
        {
            // Null unless the tutorial governs the match and focuses a card.
            if (!FTUEHook.FtueGovernsMatch(_mgr)) return null;
            FTUEMatchManager ftue = FTUEMatchManager.Instance;
            Card3D focused = ftue != null ? ftue.focusedCard : null;
            return focused != null ? focused.entityID : null;
        }

        /// <summary>
        /// Checks, in order, that no drop is in flight, the menu isn't waiting and the minimum is
        /// met. Only then does it call the menu's private CompleteReparentingAction.
        /// </summary>
        private void SubmitDamage()
        {
            if (_damageMenu == null) return;
            if (_damageDropInFlight)
            {
                _router.Speech.Say("Still placing the counter");
                return;
            }
            if (DamageWaitingForServer())
            {
                _router.Speech.Say("Waiting for the game");
                return;
            }
            if (_damageEval != null && !_damageEval.AreMinimumConstraintsSatisfied())
            {
                _router.Speech.Say("You haven't moved enough damage yet");
                return;
            }
            // Set before the invoke so Tick stops reading keys; UnlimitedConfirm_Postfix clears it
            // if the menu reopens.
            _submitted = true;
            try
            {
                MethodInfo complete = typeof(ReparentDamageMenu)
                    .GetMethod("CompleteReparentingAction", BindingFlags.NonPublic | BindingFlags.Instance);
                if (complete != null) complete.Invoke(_damageMenu, null);
                else Log.Error("BattlePrompt: ReparentDamageMenu.CompleteReparentingAction not found");
            }
            catch (Exception e) { Log.Error("BattlePrompt damage submit threw: " + e.Message); }
        }

        /// <summary>
        /// Looks up the manager on every call. "card" is the fallback, and several callers check
        /// for it.
        /// </summary>
        private static string ResolveName(string entityID)
        {
            MatchManager mgr = MatchManager.GetInstanceFromScene();
            if (mgr != null && mgr.TryGetCardNameFromEntityID(entityID, out string name, true))
            {
                return name;
            }
            return "card";
        }

        /// <summary>
        /// One option per text entry. Empty and "REMOVED_OPTION" entries are skipped.
        /// </summary>
        private void BuildTextOptions(TextSelectionOverlay text)
        {
            List<string> opts = text.GetOptions();
            if (opts == null) return;
            for (int i = 0; i < opts.Count; i++)
            {
                string raw = opts[i];
                if (string.IsNullOrEmpty(raw) || raw == "REMOVED_OPTION") continue;
                // The original index, so skipped entries don't shift which entry the overlay
                // selects.
                int idx = i;
                // Entries are treated as localization keys, and an unresolved key is spoken raw.
                string loc = LocalizationHook.Get(raw);
                string label = loc ?? raw;
                _options.Add(new Option
                {
                    Name = label,
                    Choose = () =>
                    {
                        _submitted = true;
                        text.SelectOption(idx);
                    }
                });
            }
        }

        // ---------- screen behaviour ----------

        public void OnEnter()
        {
            // Stays silent when activated in the background behind a dialogue.
            if (_deferInitialAnnounce) return;
            Announce();
        }
        /// <summary>
        /// Called when a screen that was on top goes away.
        /// </summary>
        public void OnResume()
        {
            // The prompt may have closed while another screen was on top.
            if (!IsPromptOpen())
            {
                Close();
                return;
            }
            Announce();
        }
        public void OnExit() { }
        public void RespeakAll() { Announce(); }
        /// <summary>
        /// Changes whenever the question, the position or the open state changes.
        /// </summary>
        public string StateSignature()
        {
            return string.Format("Prompt|{0}|{1}|{2}", _question, _idx, IsPromptOpen());
        }

        /// <summary>
        /// Restarts detail reading and then speaks the question and the current option.
        /// </summary>
        private void Announce()
        {
            _line = -1;
            _lines = null;
            _lastSpokenParent = null; // a fresh announce restates the parent
            if (!string.IsNullOrWhiteSpace(_question)) _router.Speech.Say(_question);
            if (_options.Count > 0) SpeakOption(_idx, interrupt: false);
        }

        // Speak an option, prefixing its parent's name when it differs from the last one spoken.
        private void SpeakOption(int i, bool interrupt)
        {
            // Out-of-range indices are ignored.
            if (i < 0 || i >= _options.Count) return;
            Option opt = _options[i];
            string label = OptionLabel(i);
            if (!string.IsNullOrEmpty(opt.Parent) && opt.Parent != _lastSpokenParent)
            {
                _router.Speech.Say(opt.Parent + ". " + label, interrupt);
            }
            else
            {
                _router.Speech.Say(label, interrupt);
            }
            // Recorded even when null, so a parent is spoken again after an option without one.
            _lastSpokenParent = opt.Parent;
        }

        /// <summary>
        /// Stack options report counts. For example, a stack of 3 with 1 selected, at position 2 of
        /// 5, reads "X, 2 available, 1 selected, 2 of 5".
        /// </summary>
        private string OptionLabel(int i)
        {
            Option opt = _options[i];
            if (opt.StackEids != null)
            {
                int sel = opt.StackEids.Count(IsSelectedEid);
                int left = opt.StackEids.Count - sel;
                string extra = opt.Name + ", " + left + " available";
                if (sel > 0)
                {
                    extra += ", " + sel + " selected";
                }

                return extra + ", " + (i + 1) + " of " + _options.Count;
            }

            string sel1 = IsOptionSelected(opt) ? ", selected" : "";
            return opt.Name + sel1 + ", " + (i + 1) + " of " + _options.Count;
        }

        // A Done row is never marked selected.
        private bool IsOptionSelected(Option o)
        {
            // Checks prize cards first, then the entity selection, board group and promotion
            // group, in that order.
            if (o.IsDone) return false;
            // Prize options are identified by their card.
            if (_prizeMenu != null && o.Card != null)
            {
                return ReadSelectedPrizes(_prizeMenu).Contains(o.Card);
            }
            if (o.Eid == null) return false;
            if (_entitySel != null)
                return _entitySel.selectionGroups.Any(g => g.selectedOptions.Any(s => s.entityID == o.Eid));
            if (_boardGroup != null)
                return _boardGroup.selectedOptions.Any(s => s.entityID == o.Eid);
            if (_dragGroup != null)
                return _dragGroup.selectedOptions.Any(s => s.entityID == o.Eid);
            return false;
        }

        /// <summary>
        /// Sums all groups of the entity selection; without one it falls back to the first group,
        /// else 0.
        /// </summary>
        private int TotalSelected()
        {
            if (_entitySel != null)
            {
                return _entitySel.selectionGroups.Sum(g => g.selectedOptions.Count);
            }

            return _entityGroup != null ? _entityGroup.selectedOptions.Count : 0;
        }

        // ---------- per-frame input ----------

        public void Tick()
        {
            // Close when the game is no longer awaiting this selection.
            if (!IsPromptOpen()) { Close(); return; }
            // Nothing while the game window lacks focus or after submitting.
            if (!Application.isFocused || _submitted) return;

            // Order of work: a pending attachment, then a deferred selection, cancel of a parked
            // drop, a queued retry and an automatic forced source. Keys are read only after those.
            if (_attachHolding)
            {
                TickAttachCommit();
                return;
            }
            // Input waits while a deferred board-attached selection is still being retried.
            if (!string.IsNullOrEmpty(_pendingSelectEid))
            {
                TickPendingEnergySelect();
                return;
            }
            // Backspace / Escape cancel a parked damage drop.
            if (_damageMenu != null && _damageRetry != null
                && (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape)))
            {
                CancelDamageHold();
                return;
            }

            // Retry a deferred action whose card wasn't ready.
            if (_pendingChoose != null)
            {
                // Cleared before invoking so the action may re-arm itself.
                Action act = _pendingChoose;
                _pendingChoose = null;
                act.Invoke();
                return;
            }

            // The tutorial's forced damage source is chosen automatically.
            if (_damageMenu != null && IsDamageMove && _damageSource == null)
            {
                // The tutorial's focused source is chosen for the user once it is a valid source.
                string forced = FtueForcedCardEid();
                if (forced != null && _damageEval != null
                    && _damageEval.GetCardsWithDistributableDamage(null).Contains(forced))
                {
                    ChooseDamageSource(forced);
                    return;
                }
            }

            // Tab: jump to the Done option.
            if (Input.GetKeyDown(KeyCode.Tab)) { JumpToDone(); return; }

            // Right = next option, Left = previous option.
            if (Input.GetKeyDown(KeyCode.RightArrow)) { Move(1); return; }
            // Left and right stop at the ends; there is no wrap.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { Move(-1); return; }

            // Down / Up step through the current option's detail lines.
            if (Input.GetKeyDown(KeyCode.DownArrow)) { ReadLine(1); return; }
            // Up and down read detail lines without changing the option.
            if (Input.GetKeyDown(KeyCode.UpArrow)) { ReadLine(-1); return; }

            // Enter runs the current option's Choose.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Choose(); return; }

            // 1–9 jump to that option.
            for (int i = 1; i <= 9; i++)
            {
                // Relies on Unity's Alpha1..Alpha9 and Keypad1..Keypad9 key codes being
                // consecutive.
                if (Input.GetKeyDown(KeyCode.Alpha1 + (i - 1)) || Input.GetKeyDown(KeyCode.Keypad1 + (i - 1)))
                {
                    JumpTo(i - 1);
                    return;
                }
            }
        }

        // Prize menus report IsAwaitingSelection; other battle menus report isOpen.
        private bool IsPromptOpen()
        {
            // With no handler (after Close) this is false.
            if (_handler is PrizeCardSelectionMenu prize) return prize.IsAwaitingSelection;
            return _handler is BattleMenu menu && menu.isOpen;
        }

        /// <summary>
        /// Moving clears the detail cursor so the new option's lines load on demand.
        /// </summary>
        private void Move(int delta)
        {
            if (_options.Count == 0) return;
            int next = Mathf.Clamp(_idx + delta, 0, _options.Count - 1);
            if (next == _idx) return;
            _idx = next;
            _line = -1;
            _lines = null;
            SpeakOption(_idx, interrupt: true);
        }

        /// <summary>
        /// Digits outside the option count are ignored.
        /// </summary>
        private void JumpTo(int i)
        {
            if (i < 0 || i >= _options.Count) return;
            _idx = i;
            _line = -1;
            _lines = null;
            SpeakOption(_idx, interrupt: true);
        }

        private void JumpToDone()
        {
            // Does nothing when no Done option exists.
            int i = _options.FindIndex(o => o.IsDone);
            if (i >= 0) JumpTo(i);
        }

        // Step through the current option's detail lines; before the first line is the option itself.
        private void ReadLine(int dir)
        {
            if (_options.Count == 0) return;
            EnsureLines();
            if (_lines == null || _lines.Count == 0)
            {
                _router.Speech.Say(OptionLabel(_idx));
                return;
            }
            if (dir > 0)
            {
                if (_line < _lines.Count - 1) _line++;
                else { _router.Speech.Say("Last line"); return; }
            }
            else
            {
                if (_line > 0) _line--;
                else if (_line == 0) _line = -1;
                else { _router.Speech.Say(OptionLabel(_idx)); return; }
            }
            _router.Speech.Say(_line == -1 ? OptionLabel(_idx) : _lines[_line]);
        }

        /// <summary>
        /// Lines are built only on first Up/Down for an option; an option without a findable card
        /// gets an empty list.
        /// </summary>
        private void EnsureLines()
        {
            if (_lines != null) return;
            Card3D card = ResolveCardForRead(_options[_idx].Eid);
            _lines = card != null ? BattleBoardReader.DetailLines(card) : new List<string>();
            _line = -1;
        }

        // The card behind an option, for its detail lines: selection owners first, then every
        // hand, then the board zones.
        private Card3D ResolveCardForRead(string eid)
        {
            // Options without an entity id have no detail lines.
            if (string.IsNullOrEmpty(eid)) return null;
            try
            {
                foreach (SelectionCardOwner owner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None))
                {
                    if (owner == null) continue;
                    foreach (Card3D card in owner.GetOwnedCards())
                    {
                        if (card != null && card.entityID == eid) return card;
                    }
                }
                if (_mgr != null)
                {
                    foreach (Card3D card in BattleBoardReader.GetHandCardsAll(_mgr))
                    {
                        if (card != null && card.entityID == eid) return card;
                    }
                    foreach (BattleBoardReader.Zone zone in _readZones)
                    {
                        foreach (Card3D card in BattleBoardReader.GetCards(_mgr, zone))
                        {
                            if (card != null && card.entityID == eid) return card;
                        }
                    }
                }
            }
            catch (Exception e) { Log.Warn("BattlePrompt: ResolveCardForRead threw: " + e.Message); }
            return null;
        }

        private void Choose()
        {
            // Any exception from an option is logged, not passed on, so Tick keeps running.
            if (_idx < 0 || _idx >= _options.Count) return;
            try { _options[_idx].Choose(); }
            catch (Exception e) { Log.Error("BattlePromptScreen.Choose threw: " + e.Message); }
        }

        private void Close()
        {
            // Runs once per activation. It clears held targets and event hooks before giving
            // control back to the router.
            if (!_active) return;
            _active = false;
            _handler = null;
            _pendingChoose = null;
            // Clear any target left held by an unfinished drag.
            try { _mgr?.TargetingHandler.ClearTarget(); }
            catch (Exception e) { Log.Error("BattlePrompt: close ClearTarget threw: " + e.Message); }
            _damageInit.Reset();
            _attachInit.Reset();
            UnhookDamagePlacementEnded();
            _damageRetry = null;
            _damageDropLanded = false;
            _damageDropInFlight = false;
            if (_attachHolding) { _attachHolding = false; _attachReceiver = null; _attachEnergy = null; }
            _options.Clear();
            // The router decides which screen resumes.
            _router.Deactivate(this);
        }

        /// <summary>
        /// One spoken choice; only Choose acts, and the other fields feed labels, detail lines and
        /// selected-state checks.
        /// </summary>
        private sealed class Option
        {
            /// <summary>
            /// Entity id used for detail lines and selected-state checks.
            /// </summary>
            public string Eid;
            /// <summary>
            /// Set only for prize options, which are matched by card rather than id.
            /// </summary>
            public Card3D Card;
            /// <summary>
            /// Done rows are what Tab jumps to and never report as selected.
            /// </summary>
            public bool IsDone;
            /// <summary>
            /// Parent name spoken before the option when it differs from the last one.
            /// </summary>
            public string Parent;
            /// <summary>
            /// All entity ids behind a grouped option; when set, the label speaks available and
            /// selected counts.
            /// </summary>
            public List<string> StackEids;
            public string Name = "";
            /// <summary>
            /// Defaults to doing nothing, so an option without an action is still safe to choose.
            /// </summary>
            public Action Choose = () => { };
        }
    }
}
