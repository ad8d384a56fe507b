/*
 * Gives keyboard navigation and speech output to the match's selection prompts by hooking game
 * methods with Harmony postfixes and driving the game's own menus. When a selection request is
 * opened, BuildOptions resets all per-request state, picks a builder from the handler type and the
 * selection variant, and fills a flat list of SelectionOption entries whose OnSelect delegates act
 * through the targeting handler, card click listeners or private menu methods reached by
 * reflection. The controller then pushes itself onto the ScreenManager. Reset polls keys and
 * advances multi-step work (distribution drags, attachment retries, deferred picks, pending damage
 * moves). Damage moves are finished by the placement and drag postfixes together with
 * targeting-handler events. The static instance links the static postfixes to the one live
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using MatchLogic;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace Accessibility2 {
    // Keyboard navigation and speech for the match's selection menus.
    internal sealed class SelectionController : INamedTarget {
    /// <summary>
    /// One spoken entry in the list. EntityId drives the selected marker and the detail lines. Card
    /// is set only for prize entries. IsSubmit marks the entry that Tab jumps to. Entries with
    /// ChildIds stand for several same-name cards and are described by copy counts instead of a
    /// selected marker.
    /// </summary>
    private sealed class SelectionOption {
      public string EntityId;
      public TPCI.Rainier.Match.Cards.Card3D Card;
      public bool IsSubmit;

      /// <summary>
      /// Spoken before the entry only when it differs from the previous entry's ParentLabel, so a
      /// run of cards under one parent names that parent once.
      /// </summary>
      public string ParentLabel;

      /// <summary>
      /// Holds the entity ids grouped under this entry; DescribeOption counts how many of them are
      /// already selected to get the remaining copies.
      /// </summary>
      public List<string> ChildIds;

      public string Label = StringTable.R();

      /// <summary>
      /// Starts as a no-op so ActivateCurrent can invoke it without a null check.
      /// </summary>
      public Action OnSelect = () => {};
    }

    /// <summary>
    /// Static postfixes reach the controller through this field; the constructor overwrites it, so
    /// the most recently constructed controller receives every hooked call.
    /// </summary>
    private static SelectionController instance;

    private readonly System.Collections.Generic.List<SelectionOption> options = new List<SelectionOption>();

    private readonly ScreenManager screens;

    /// <summary>
    /// True while this controller is on the screen stack; the first request pushes it, later
    /// requests only rebuild and re-announce, and Close clears it.
    /// </summary>
    private bool isOpen;

    /// <summary>
    /// Set only around screens.Resume so that Activate returns without speaking while the resume is
    /// in progress.
    /// </summary>
    private bool isResuming;

    /// <summary>
    /// Once set, Reset ignores all input until BuildOptions or UnlimitedConfirm_Postfix clears it,
    /// which stops key presses from reaching a menu that is already closing.
    /// </summary>
    private bool submitted;

    private string title = StringTable.R();

    private int index;

    /// <summary>
    /// -1 means the option summary is current rather than one of its detail lines; ReadDetail moves
    /// it between -1 and the last detail line.
    /// </summary>
    private int detailIndex = -1;

    private int selectedCount;

    private int maxSelections;

    /// <summary>
    /// Lower bound of entity picks, clamped to 0 or more in BuildEntityOptions.
    /// </summary>
    private int entityMin;

    /// <summary>
    /// Upper bound of entity picks, at least 1; a value of 1 makes the first successful pick submit
    /// the overlay.
    /// </summary>
    private int entityMax;

    /// <summary>
    /// Counts Reset calls spent on one pending attachment; RetryPendingAttachment abandons the
    /// attempt when the count reaches 120.
    /// </summary>
    private int pendingAttempts;

    /// <summary>
    /// Prize bounds: when prizeMin equals prizeMax, reaching that count submits automatically in
    /// TogglePrize.
    /// </summary>
    private int prizeMin;

    private int prizeMax;

    /// <summary>
    /// True once the chosen damage source has been made the damage controller's distributing
    /// endpoint; MoveDamageTo arms it on first use.
    /// </summary>
    private bool damageSourceArmed;

    /// <summary>
    /// Set by the placement postfix so that OnPlacementEvaluationEnded can tell a completed move
    /// from one that did not land.
    /// </summary>
    private bool damagePlaced;

    /// <summary>
    /// While true, MoveDamageTo ignores new targets and ConfirmDamage refuses to submit, until the
    /// placement evaluation ends.
    /// </summary>
    private bool damageDragPending;

    /// <summary>
    /// Guards against subscribing the targeting-handler events twice and lets UnhookTargetingEvents
    /// skip when nothing was subscribed.
    /// </summary>
    private bool targetingHooked;

    /// <summary>
    /// While true, Reset sends each call to UpdateDistributionDrag instead of reading keys.
    /// </summary>
    private bool distributionDragActive;

    /// <summary>
    /// Counts Reset calls since the drag started; placement is armed when it reaches 2.
    /// </summary>
    private int distributionFrames;

    private bool isAttachedMenu;

    /// <summary>
    /// When this is not null or empty, Reset hands every call to RetryPendingAttachment until the
    /// attachment succeeds or is abandoned.
    /// </summary>
    private string pendingEntityId = StringTable.R();

    private string pendingParentId = StringTable.R();

    private string damageTargetId = StringTable.R();

    /// <summary>
    /// Damage moves and distribution drags each reuse their own initiator; both are disarmed in
    /// BuildOptions and Close so no armed placement outlives its request.
    /// </summary>
    private readonly AutoPlacementTargetInitiator damageInitiator = new AutoPlacementTargetInitiator();

    private readonly AutoPlacementTargetInitiator distributionInitiator = new AutoPlacementTargetInitiator();

    /// <summary>
    /// The menu that raised the current request; IsHandlerOpen reads its open state, and Close
    /// nulls it.
    /// </summary>
    private ISelectionRequestHandler currentHandler;

    /// <summary>
    /// Tracks the parent label spoken last, so AnnounceOption can skip repeating it; AnnounceAll
    /// clears it so the first option names its parent again.
    /// </summary>
    private string lastParentLabel;

    /// <summary>
    /// Detail lines for the current option, loaded on first Up or Down press and dropped whenever
    /// the index moves.
    /// </summary>
    private List<string> detailLines;

    private MatchLogic.SelectionGroup firstGroup;

    private EntitySelection entitySelection;

    private EntitySelectionOverlay entityOverlay;

    private BoardAttachedCardSelectionMenu boardAttachedMenu;

    /// <summary>
    /// A single slot: a later Defer replaces an earlier one, and Reset runs and clears it on its
    /// next call.
    /// </summary>
    private Action deferredAction;

    /// <summary>
    /// A damage move stored for retry while FTUE input blocking prevents it; drag postfixes and the
    /// targetability event run it, and Backspace or Escape cancels it.
    /// </summary>
    private Action pendingDamageAction;

    private ICardPlacementReceiver distributionReceiver;

    private TPCI.Rainier.Match.Cards.Card3D distributionCard;

    private MatchManager matchManager;

    private PrizeCardSelectionMenu prizeMenu;

    private BoardSelectionMenu boardMenu;

    private MatchLogic.SelectionGroup boardGroup;

    private ActivePromotionDragMenu promotionMenu;

    private MatchLogic.SelectionGroup promotionGroup;

    private AttachmentDistributionSelectionMenu distributionMenu;

    private ReparentSelection reparentSelection;

    private string reparentSourceName;

    private ReparentDamageMenu damageMenu;

    private DamageSelection damageSelection;

    private ReparentDamageConstraintEvaluator damageEvaluator;

    private string damageSourceId;

    /// <summary>
    /// Reflection lookups below are cached in static fields on first use, or at type initialization
    /// for the readonly ones, and are null when the named member is not found.
    /// </summary>
    private static FieldInfo prizeControllerField;

    private static FieldInfo prizeCardsField;

    /// <summary>
    /// Shared result for a missing prize list; callers only read it, and it must not be modified
    /// because every caller gets the same instance.
    /// </summary>
    private static readonly List<Card3D> EmptyCards = new List<Card3D>();

    private static MethodInfo ftuePermitMethod;

    /// <summary>
    /// Looked up when the type is initialized; BeginDamage reads it to get the menu's constraint
    /// evaluator and logs an error when the value is null.
    /// </summary>
    private static readonly FieldInfo damageEvaluatorField = AccessTools.Field(typeof(ReparentDamageMenu), StringTable.Gs());

    private static readonly FieldInfo doneRepositioningField = AccessTools.Field(typeof(ReparentDamageMenu), StringTable.GT());

    private static MethodInfo damageDragMethod;

    /// <summary>
    /// Board slots searched in this order by FindCardById after the selection owners and active
    /// cards.
    /// </summary>
    private static readonly CardDisplayHelpers.SlotKind[] SearchSlots = new CardDisplayHelpers.SlotKind[] {
      CardDisplayHelpers.SlotKind.SelfActive,
      CardDisplayHelpers.SlotKind.SelfBench,
      CardDisplayHelpers.SlotKind.OppActive,
      CardDisplayHelpers.SlotKind.OppBench,
      CardDisplayHelpers.SlotKind.SelfLivingArea,
    };

    public string Name {
      get {
        return StringTable.eQ();
      }
    }

    /// <summary>
    /// Registers itself as the static instance used by the Harmony postfixes.
    /// </summary>
    public SelectionController(ScreenManager screens) {
      this.screens = screens;
      instance = this;
    }

    /// <summary>
    /// Creates the controller and installs postfixes, each found by a name read from StringTable.
    /// If the selection opener method cannot be found, an error is logged and none of the other
    /// patches are installed; each of the remaining patches is optional and only logs when its
    /// target is missing.
    /// </summary>
    public static void ApplyPatches(Harmony harmony, ScreenManager screens) {
      new SelectionController(screens);
      MethodInfo runSelection = AccessTools.Method(typeof(SelectionOverlayOpener), StringTable.eq());
      if (runSelection == null) {
        FileLogger.LogError(StringTable.eR());
        return;
      }
      // Harmony runs the postfix after the original returns, so the opener has already produced
      // its handler when the controller sees the request.
      harmony.Patch(runSelection, null, new HarmonyMethod(AccessTools.Method(typeof(SelectionController), StringTable.er())));
      MethodInfo placement = AccessTools.Method(typeof(ReparentDamageMenu), StringTable.eS());
      if (placement != null) {
        harmony.Patch(placement, null, new HarmonyMethod(AccessTools.Method(typeof(SelectionController), StringTable.es())));
      } else {
        FileLogger.LogError(StringTable.eT());
      }
      MethodInfo dragBlock = AccessTools.Method(typeof(FTUEMatchManager), StringTable.et());
      if (dragBlock != null) {
        harmony.Patch(dragBlock, null, new HarmonyMethod(AccessTools.Method(typeof(SelectionController), StringTable.eU())));
      } else {
        FileLogger.LogWarning(StringTable.eu());
      }
      MethodInfo focusBlock = AccessTools.Method(typeof(TPCI.Rainier.Match.Cards.Card3D), StringTable.eV());
      if (focusBlock != null) {
        harmony.Patch(focusBlock, null, new HarmonyMethod(AccessTools.Method(typeof(SelectionController), StringTable.ev())));
      } else {
        FileLogger.LogWarning(StringTable.eW());
      }
      MethodInfo confirmControls = AccessTools.Method(typeof(ReparentDamageMenu), StringTable.ew());
      if (confirmControls != null) {
        harmony.Patch(confirmControls, null, new HarmonyMethod(AccessTools.Method(typeof(SelectionController), StringTable.eX())));
      } else {
        FileLogger.LogWarning(StringTable.ex());
      }
      FileLogger.Log(StringTable.eY());
    }

    /// <summary>
    /// Harmony passes the patched menu as __instance; placements on any menu other than the current
    /// damage menu are ignored. damagePlaced is set before OnDamagePlaced so a later
    /// OnPlacementEvaluationEnded sees success and does not rebuild with a failure message.
    /// Exceptions are caught so they do not escape into the game method.
    /// </summary>
    private static void ReactToSuccessfulPlacement_Postfix(ReparentDamageMenu __instance, Card3D placedDamage, ICardPlacementReceiver receiver) {
      SelectionController controller = instance;
      if (controller == null || __instance != controller.damageMenu) {
        return;
      }
      controller.damagePlaced = true;
      controller.damageDragPending = false;
      try {
        controller.OnDamagePlaced(receiver);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.ey() + e.Message);
      }
    }

    /// <summary>
    /// Any call while a damage menu is current gives a stored damage move another try.
    /// </summary>
    private static void DragDamageBlockCards_Postfix() {
      SelectionController controller = instance;
      if (controller == null || controller.damageMenu == null) {
        return;
      }
      controller.RunPendingDamageAction();
    }

    /// <summary>
    /// Reacts only when state is false, a damage menu is current, a retry is stored and the card is
    /// one of the menu's damage cards; an error while listing damage cards counts as no match.
    /// </summary>
    private static void FocusBlockDrag_Postfix(Card3D __instance, bool state) {
      SelectionController controller = instance;
      if (controller == null || state || controller.damageMenu == null || controller.pendingDamageAction == null) {
        return;
      }
      try {
        if (!controller.GetDamageCards().Contains(__instance)) {
          return;
        }
      } catch {
        return;
      }
      controller.RunPendingDamageAction();
    }

    /// <summary>
    /// Runs after the matching damage-menu method on the current menu. When the handler is still
    /// open it clears submitted so input resumes, rebuilds the damage options from the evaluator,
    /// restarts at the first option and reads it after the spoken notice.
    /// </summary>
    private static void UnlimitedConfirm_Postfix(ReparentDamageMenu __instance) {
      SelectionController controller = instance;
      if (controller == null || __instance != controller.damageMenu) {
        return;
      }
      try {
        if (!controller.IsHandlerOpen()) {
          return;
        }
        controller.submitted = false;
        controller.BuildDamageOptions();
        controller.index = 0;
        controller.detailIndex = -1;
        controller.detailLines = null;
        controller.screens.Speech.A(StringTable.eZ(), true);
        if (controller.options.Count > 0) {
          controller.AnnounceOption(controller.index, false);
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.ez() + e.Message);
      }
    }

    /// <summary>
    /// __result is the handler returned by the patched opener; a null request is ignored and any
    /// exception is only logged.
    /// </summary>
    private static void RunSelectionRequest_Postfix(MatchLogic.PlayerSelection selectionRequest, ISelectionRequestHandler __result) {
      if (instance == null || selectionRequest == null) {
        return;
      }
      try {
        instance.OnSelectionRequest(selectionRequest, __result);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FA() + e.Message);
      }
    }
    /// <summary>
    /// A distribution menu is passed to MatchAccessibility with its prompt and this controller
    /// returns before building anything. Other handlers get options built. If an entity overlay has
    /// no valid options at all, a lone submit entry is added so the empty selection can still be
    /// confirmed. If the list is still empty, only a heading is spoken and the screen stack is left
    /// as it was.
    /// </summary>
    private void OnSelectionRequest(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      AttachmentDistributionSelectionMenu distribution = handler as AttachmentDistributionSelectionMenu;
      if (distribution != null) {
        string prompt = StringTable.R();
        try {
          // The prompt comes from the menu's localized selection strings; any exception leaves the
          // default value.
          prompt = ((BattleMenu)distribution).DynamicStringProvider.UpdateSelectionLocStrings(selection.variableSelection.GetLocId(), selection.variableSelection.locParams) ?? StringTable.R();
        } catch {}
        MatchAccessibility.OnDistributionMenuOpened(distribution, prompt);
        return;
      }
      this.BuildOptions(selection, handler);
      if (this.options.Count == 0 && HasNoEntityOptions(selection, handler)) {
        string prompt = this.GetSubmitOnlyPrompt();
        // The submit-only prompt is appended to an existing title with a separator, or becomes the
        // title when there is none.
        this.title = string.IsNullOrWhiteSpace(this.title) ? prompt : this.title + StringTable.m() + prompt;
        this.options.Add(new SelectionOption {
          Label = StringTable.Fa(),
          IsSubmit = true,
          OnSelect = () => {
            this.SubmitEmptySelection(handler);
          },
        });
      }
      if (this.options.Count == 0) {
        string heading = string.IsNullOrWhiteSpace(this.title) ? StringTable.FB() : this.title;
        this.screens.Speech.A(heading + StringTable.Fb(), false);
        return;
      }
      // The first request pushes this screen, or resumes it when a DialogueReader is active; while
      // already open, a new request only rebuilds the list in place and re-announces it.
      if (!this.isOpen) {
        this.isOpen = true;
        if (this.screens.Active is DialogueReader) {
          this.isResuming = true;
          try {
            this.screens.Resume(this);
          } finally {
            // isResuming is cleared in finally so a throwing Resume cannot leave Activate
            // silenced.
            this.isResuming = false;
          }
        } else {
          this.screens.Push(this);
        }
      } else {
        this.AnnounceAll();
      }
    }
    /// <summary>
    /// Clears every per-request field before building so nothing from the previous menu leaks into
    /// the new one. It then chooses one builder: prize menus and text overlays are matched by
    /// handler type alone, and the rest need both a handler type and a matching selection variant.
    /// When no pair matches, the list stays empty.
    /// </summary>
    private void BuildOptions(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      this.currentHandler = handler;
      this.options.Clear();
      this.lastParentLabel = null;
      this.index = 0;
      this.detailIndex = -1;
      this.detailLines = null;
      this.submitted = false;
      this.selectedCount = 0;
      this.maxSelections = 0;
      this.firstGroup = null;
      this.entitySelection = null;
      this.entityOverlay = null;
      this.boardAttachedMenu = null;
      this.isAttachedMenu = false;
      this.entityMin = 0;
      this.entityMax = 0;
      this.pendingEntityId = StringTable.R();
      this.pendingParentId = StringTable.R();
      this.pendingAttempts = 0;
      this.deferredAction = null;
      this.prizeMenu = null;
      this.prizeMin = 0;
      this.prizeMax = 0;
      this.boardMenu = null;
      this.boardGroup = null;
      this.promotionMenu = null;
      this.promotionGroup = null;
      this.distributionMenu = null;
      this.reparentSelection = null;
      // Unhooking must run before matchManager is replaced below, because it unsubscribes from the
      // targeting handler of the manager the events were added to.
      this.UnhookTargetingEvents();
      this.damageMenu = null;
      this.damageSelection = null;
      this.damageEvaluator = null;
      this.damageSourceId = null;
      this.damageSourceArmed = false;
      this.damagePlaced = false;
      this.damageDragPending = false;
      this.pendingDamageAction = null;
      this.damageTargetId = StringTable.R();
      this.damageInitiator.DisarmPlacement();
      this.distributionDragActive = false;
      this.distributionReceiver = null;
      this.distributionCard = null;
      this.distributionInitiator.DisarmPlacement();
      // The manager is looked up again for each request rather than kept from the previous one.
      this.matchManager = MatchManager.GetInstanceFromScene();
      this.title = StringTable.R();
      BattleMenu battleMenu = handler as BattleMenu;
      if (battleMenu != null) {
        try {
          // The localized prompt becomes the title; builders only supply a fallback title when
          // this one is null or whitespace.
          this.title = battleMenu.DynamicStringProvider.UpdateSelectionLocStrings(selection.variableSelection.GetLocId(), selection.variableSelection.locParams) ?? StringTable.R();
        } catch {
          this.title = StringTable.R();
        }
      }
      PrizeCardSelectionMenu prizeCardSelectionMenu = handler as PrizeCardSelectionMenu;
      if (prizeCardSelectionMenu != null) {
        this.BuildPrizeOptions(prizeCardSelectionMenu);
      } else {
        TextSelectionOverlay textSelectionOverlay = handler as TextSelectionOverlay;
        if (textSelectionOverlay != null) {
          this.BuildTextOptions(textSelectionOverlay);
        } else {
          MatchLogic.EntitySelection entitySelectionRequest = selection.variableSelection as MatchLogic.EntitySelection;
          ReparentSelection reparentRequest = selection.variableSelection as ReparentSelection;
          DamageSelection damageRequest = selection.variableSelection as DamageSelection;
          MatchLogic.ActionSelection actionRequest = selection.variableSelection as MatchLogic.ActionSelection;
          EntitySelectionOverlay entitySelectionOverlay = handler as EntitySelectionOverlay;
          BoardSelectionMenu boardSelectionMenu = handler as BoardSelectionMenu;
          ActivePromotionDragMenu activePromotionDragMenu = handler as ActivePromotionDragMenu;
          AttachmentDistributionSelectionMenu attachmentDistributionSelectionMenu = handler as AttachmentDistributionSelectionMenu;
          ReparentDamageMenu reparentDamageMenu = handler as ReparentDamageMenu;
          ActionSelectionOverlay actionSelectionOverlay = handler as ActionSelectionOverlay;
          if (entitySelectionOverlay != null && entitySelectionRequest != null) {
            this.BuildEntityOptions(entitySelectionOverlay, entitySelectionRequest);
          } else if (boardSelectionMenu != null && entitySelectionRequest != null) {
            this.BuildBoardOptions(boardSelectionMenu, entitySelectionRequest);
          } else if (activePromotionDragMenu != null && entitySelectionRequest != null) {
            this.BuildPromotionOptions(activePromotionDragMenu, entitySelectionRequest);
          } else if (attachmentDistributionSelectionMenu != null && reparentRequest != null) {
            this.BeginDistribution(attachmentDistributionSelectionMenu, reparentRequest);
          } else if (reparentDamageMenu != null && damageRequest != null) {
            this.BeginDamage(reparentDamageMenu, damageRequest);
          } else if (actionSelectionOverlay != null && actionRequest != null) {
            this.BuildActionOptions(actionSelectionOverlay, actionRequest, selection);
          }
        }
      }
      // Logged after building so the option count in the log matches the list just built.
      this.LogSelection(selection, handler);
    }
    /// <summary>
    /// Writes one diagnostic line that describes the handler, the selection variant and its bounds.
    /// Null lists appear as -1, and any exception is logged instead of interrupting the request.
    /// </summary>
    private void LogSelection(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      try {
        MatchLogic.VariableSelection variableSelection = selection.variableSelection;
        string selectionDetail = StringTable.FC();
        string optionDetail = StringTable.R();
        MatchLogic.EntitySelection entitySelection = variableSelection as MatchLogic.EntitySelection;
        if (entitySelection != null && entitySelection.selectionGroups != null) {
          // Each group is shown as valid-option count, max and min, in that order.
          selectionDetail = StringTable.Fc() + string.Join(StringTable.d(), entitySelection.selectionGroups.Select(g => string.Format(StringTable.pF(), g?.validOptions?.Count ?? -1, g?.maxAmount, g?.minAmount))) + StringTable.FD();
          IEnumerable<string> optionDescriptions = entitySelection.selectionGroups
            .Where(s => s != null)
            .SelectMany(s => s.validOptions)
            .Select(o => GetCardName(o.cardAddress.entityID) + StringTable.pf() + (string.IsNullOrEmpty(o.parentEntityID) ? StringTable.KQ() : GetCardName(o.parentEntityID)));
          optionDetail = string.Format(StringTable.Fd(), entitySelection.totalMinAmount, entitySelection.totalMaxAmount, string.Join(StringTable.d(), optionDescriptions));
        } else {
          ReparentSelection reparentSelection = variableSelection as ReparentSelection;
          if (reparentSelection != null) {
            selectionDetail = string.Format(StringTable.FE(), new object[] {
            reparentSelection.reparentOptions?.Count ?? -1,
            reparentSelection.minReparentedOptions,
            reparentSelection.maxReparentedOptions,
            reparentSelection.unlimitedReparent,
            });
          } else {
            DamageSelection damageSelection = variableSelection as DamageSelection;
            if (damageSelection != null) {
              selectionDetail = string.Format(StringTable.Fe(), new object[] {
              damageSelection.toDamageSelections?.Count ?? -1,
              damageSelection.fromDamageSelections?.Count ?? -1,
              damageSelection.minMovableDamageTotal,
              damageSelection.maxMovableDamageTotal,
              damageSelection.minRecvDamageSingle,
              damageSelection.maxRecvDamageSingle,
              damageSelection.minTargetSelectionCount,
              damageSelection.maxTargetSelectionCount,
              });
            } else {
              MatchLogic.ActionSelection actionSelection = variableSelection as MatchLogic.ActionSelection;
              if (actionSelection != null) {
                List<MatchLogic.ActionOption> actionOptions = actionSelection.options ?? new System.Collections.Generic.List<MatchLogic.ActionOption>();
                selectionDetail = string.Format(StringTable.FF(), actionOptions.Count, actionSelection.energyFillDisplayMode, string.Join(StringTable.d(), actionOptions.Select(o => o.actionSourceID + StringTable.pf() + GetCardName(o.parentEntityID) + (o.isSelectable ? StringTable.R() : StringTable.pG()))));
              }
            }
          }
        }
        string format = StringTable.Ff();
        object[] args = new object[7];
        args[0] = handler?.GetType().Name ?? StringTable.cg();
        args[1] = variableSelection?.selectionMethod;
        args[2] = variableSelection?.GetType().Name;
        args[3] = selectionDetail;
        args[4] = optionDetail;
        args[5] = this.options.Count;
        args[6] = this.title;
        FileLogger.Log(string.Format(format, args));
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FG() + e.Message);
      }
    }
    /// <summary>
    /// True only for an EntitySelectionOverlay whose groups are all null or empty. All returns true
    /// on an empty collection, so a selection with zero groups also counts as having no options.
    /// </summary>
    private static bool HasNoEntityOptions(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      if (!(handler is EntitySelectionOverlay)) {
        return false;
      }
      MatchLogic.EntitySelection entitySelection = selection.variableSelection as MatchLogic.EntitySelection;
      return entitySelection != null && entitySelection.selectionGroups != null && entitySelection.selectionGroups.All(selectionGroup => selectionGroup?.validOptions == null || selectionGroup.validOptions.Count == 0);
    }
    /// <summary>
    /// Uses the cached localized string when it has visible text, otherwise a fixed fallback from
    /// StringTable.
    /// </summary>
    private string GetSubmitOnlyPrompt() {
      string localizedPrompt = LocalizationCache.GetCachedString(StringTable.Fg());
      if (!string.IsNullOrWhiteSpace(localizedPrompt)) {
        return localizedPrompt;
      }
      return StringTable.FH();
    }
    /// <summary>
    /// Marks submitted before submitting so Reset stops reading keys even if SubmitClicked throws;
    /// the overlay cast yields null for other handlers, and then nothing is called.
    /// </summary>
    private void SubmitEmptySelection(ISelectionRequestHandler handler) {
      this.submitted = true;
      try {
        (handler as EntitySelectionOverlay)?.SubmitClicked();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Fh() + e.Message);
      }
    }
    /// <summary>
    /// Builds one entry per valid prize option. prizeMax is at least 1, and a minAmount of -1 means
    /// the minimum equals the maximum. For example maxAmount 0 and minAmount -1 give max 1 and min
    /// 1, so no submit entry is added; maxAmount 2 and minAmount -1 give 2 and 2, so a submit entry
    /// follows the cards.
    /// </summary>
    private void BuildPrizeOptions(PrizeCardSelectionMenu menu) {
      MatchLogic.SelectionGroup onlyGroup = menu.OnlyGroup;
      if (onlyGroup == null) {
        return;
      }
      this.prizeMenu = menu;
      PrizeController prizeController = GetPrizeController(menu);
      ReadOnlyCollection<EntityOption> validOptions = onlyGroup.validOptions;
      int count = validOptions.Count;
      this.prizeMax = ((onlyGroup.maxAmount >= 1) ? onlyGroup.maxAmount : 1);
      this.prizeMin = ((onlyGroup.minAmount != -1) ? onlyGroup.minAmount : this.prizeMax);
      this.maxSelections = this.prizeMax;
      for (int optionIndex = 0; optionIndex < count; optionIndex++) {
        // A for loop shares one variable across iterations, so the index is copied for the closure
        // to keep each entry's own prize index.
        int prizeIndex = optionIndex;
        // Card stays null when the prize controller field cannot be read; IsOptionSelected then
        // has no card to check.
        Card3D card = prizeController?.GetPrivateCardAtIndex(validOptions[prizeIndex].cardAddress.index);
        this.options.Add(new SelectionOption {
          Label = StringTable.FI(),
          Card = card,
          OnSelect = () => {
            this.TogglePrize(menu, prizeIndex);
          },
        });
      }
      // A single required prize is taken when chosen, so a submit entry is only added for more
      // than one or when fewer than one is required.
      if (this.prizeMax > 1 || this.prizeMin < 1) {
        this.options.Add(new SelectionOption {
          Label = StringTable.Fa(),
          IsSubmit = true,
          OnSelect = () => {
            this.SubmitPrizes(menu);
          },
        });
      }
      // The fallback title differs for a single pick and for several, using prizeMax in the
      // latter.
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = ((this.prizeMax > 1) ? string.Format(StringTable.FJ(), this.prizeMax) : StringTable.Fi());
      }
    }
    /// <summary>
    /// Clicks the prize card through its override click listener or, without one, through a private
    /// menu method found by reflection. It then compares the selected-prize count before and after
    /// to decide what to say. With min and max both 1, going from 0 to 1 submits at once.
    /// </summary>
    private void TogglePrize(PrizeCardSelectionMenu menu, int prizeIndex) {
      MatchLogic.SelectionGroup onlyGroup = menu.OnlyGroup;
      if (onlyGroup == null || prizeIndex < 0 || prizeIndex >= onlyGroup.validOptions.Count) {
        return;
      }
      PrizeController prizeController = GetPrizeController(menu);
      EntityOption option = onlyGroup.validOptions[prizeIndex];
      Card3D card = prizeController?.GetPrivateCardAtIndex(option.cardAddress.index);
      if (card == null) {
        this.screens.Speech.A(StringTable.Fj(), true);
        return;
      }
      // GetSelectedPrizeCards returns the menu's own list, so reading its count before and after
      // the click shows the click's effect.
      int countBefore = GetSelectedPrizeCards(menu).Count;
      IOverrideCardClickListener overrideListener = (card.Interactions == null) ? null : card.Interactions.OverrideClickListener;
      int countAfter;
      if (overrideListener != null) {
        try {
          ((ICardClickListener)overrideListener).OnCardClicked(card, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.FK() + e.Message);
        }
      } else {
        try {
          (typeof(PrizeCardSelectionMenu).GetMethod(StringTable.Fk(), BindingFlags.Instance | BindingFlags.NonPublic))?.Invoke(menu, new object[] {
          card,
          false,
          });
        } catch (Exception e) {
          FileLogger.LogError(StringTable.FL() + e.Message);
        }
      }
      countAfter = GetSelectedPrizeCards(menu).Count;
      this.selectedCount = countAfter;
      if (countAfter > countBefore) {
        // Auto-submits only when the bounds are equal and the count reached them, e.g. min 2 and
        // max 2 with the second card chosen.
        if (this.prizeMin == this.prizeMax && countAfter >= this.prizeMax) {
          this.submitted = true;
          menu.SubmitSelection();
          return;
        }
        // Below the maximum the remaining count is added, e.g. max 3 with 1 selected speaks 1 of 3
        // plus 2 remaining.
        this.screens.Speech.A(string.Format(StringTable.Fl(), countAfter, this.prizeMax) + ((countAfter >= this.prizeMax) ? StringTable.R() : string.Format(StringTable.FM(), this.prizeMax - countAfter)), true);
        return;
      } else {
        if (countAfter < countBefore) {
          this.screens.Speech.A(string.Format(StringTable.Fm(), countAfter), true);
          return;
        }
        // An unchanged count is spoken one way when the maximum is already reached and another way
        // when it is not.
        this.screens.Speech.A((countAfter >= this.prizeMax) ? StringTable.FN() : StringTable.Fj(), true);
        return;
      }
    }
    /// <summary>
    /// Checks the live selected count against both bounds before submitting, e.g. min 2 with 1
    /// chosen speaks the minimum and the current count and does not submit.
    /// </summary>
    private void SubmitPrizes(PrizeCardSelectionMenu menu) {
      int count = GetSelectedPrizeCards(menu).Count;
      if (count < this.prizeMin) {
        this.screens.Speech.A(string.Format(StringTable.Fn(), this.prizeMin, count), true);
        return;
      }
      if (count > this.prizeMax) {
        this.screens.Speech.A(StringTable.FO(), true);
        return;
      }
      this.submitted = true;
      menu.SubmitSelection();
    }
    /// <summary>
    /// Reads a private field of the menu; returns null when the field is missing, holds another
    /// type, or reading throws.
    /// </summary>
    private static PrizeController GetPrizeController(PrizeCardSelectionMenu menu) {
      try {
        if (prizeControllerField == null) {
          prizeControllerField = typeof(PrizeCardSelectionMenu).GetField(StringTable.Fo(), BindingFlags.Instance | BindingFlags.NonPublic);
        }
        return prizeControllerField?.GetValue(menu) as PrizeController;
      } catch {
        return null;
      }
    }
    /// <summary>
    /// Returns the menu's private selected-card list itself, not a copy, or the shared empty list
    /// when it cannot be read.
    /// </summary>
    private static List<Card3D> GetSelectedPrizeCards(PrizeCardSelectionMenu menu) {
      try {
        if (prizeCardsField == null) {
          prizeCardsField = typeof(PrizeCardSelectionMenu).GetField(StringTable.FP(), BindingFlags.Instance | BindingFlags.NonPublic);
        }
        return (prizeCardsField?.GetValue(menu) as System.Collections.Generic.List<Card3D>) ?? EmptyCards;
      } catch {
        return EmptyCards;
      }
    }
    /// <summary>
    /// Chooses one of three layouts. A plain attached-card menu groups options by name and parent,
    /// sorted by parent id. A board attached-card menu lists each option separately, sorted by
    /// parent id. Any other overlay groups by name alone in first-seen order. A submit entry is
    /// added only when more than one pick is allowed, because a single pick submits as soon as it
    /// is made.
    /// </summary>
    private void BuildEntityOptions(EntitySelectionOverlay overlay, MatchLogic.EntitySelection selection) {
      if (selection.selectionGroups.Count == 0) {
        return;
      }
      this.entityOverlay = overlay;
      this.entitySelection = selection;
      this.firstGroup = selection.selectionGroups[0];
      this.boardAttachedMenu = overlay as BoardAttachedCardSelectionMenu;
      this.isAttachedMenu = this.boardAttachedMenu != null || overlay is AttachedCardSelectionMenu;
      // Negative minimums become 0 and maximums below 1 become 1, e.g. totalMaxAmount 0 gives a
      // single pick that auto-submits.
      this.entityMin = ((selection.totalMinAmount < 0) ? 0 : selection.totalMinAmount);
      this.entityMax = ((selection.totalMaxAmount >= 1) ? selection.totalMaxAmount : 1);
      this.maxSelections = this.entityMax;
      if (this.isAttachedMenu && this.boardAttachedMenu == null) {
        System.Collections.Generic.Dictionary<(string, string), List<string>> idsByNameAndParent = new Dictionary<(string, string), List<string>>();
        System.Collections.Generic.List<(string, string)> groupKeys = new List<(string, string)>();
        foreach (MatchLogic.SelectionGroup selectionGroup in selection.selectionGroups) {
          if (selectionGroup != null) {
            foreach (EntityOption entityOption in selectionGroup.validOptions) {
              string entityID = entityOption.cardAddress.entityID;
              string parentId = entityOption.parentEntityID ?? StringTable.R();
              string cardName = GetCardName(entityID);
              // Same-name cards under different parents stay separate entries, while copies under
              // one parent share an entry.
              var key = (cardName, parentId);
              List<string> ids;
              if (!idsByNameAndParent.TryGetValue(key, out ids)) {
                ids = new List<string>();
                idsByNameAndParent[key] = ids;
                groupKeys.Add(key);
              }
              ids.Add(entityID);
            }
          }
        }
        // OrderBy is a stable sort, so groups under the same parent keep the order in which they
        // were first seen.
        foreach (var key in groupKeys.OrderBy(k => k.Item2, StringComparer.Ordinal)) {
          string groupName = key.Item1;
          string parent = key.Item2;
          string parentName = (!string.IsNullOrEmpty(parent)) ? GetParentName(parent) : null;
          var entities = idsByNameAndParent[key];
          this.options.Add(new SelectionOption {
            Label = groupName,
            ParentLabel = parentName,
            EntityId = entities[0],
            ChildIds = entities,
            OnSelect = () => {
              // groupName, parent and entities are declared inside the loop body, so each closure
              // keeps its own group.
              this.SelectEntityGroup(groupName, parent, entities);
            },
          });
        }
      } else if (this.isAttachedMenu) {
        var attachedEntries = new List<(string, SelectionOption)>();
        foreach (MatchLogic.SelectionGroup selectionGroup in selection.selectionGroups) {
          if (selectionGroup != null) {
            foreach (EntityOption entityOption in selectionGroup.validOptions) {
              MatchLogic.CardAddress address = entityOption.cardAddress;
              string parentId = entityOption.parentEntityID;
              string cardName = GetCardName(address.entityID);
              string parentName = (!string.IsNullOrEmpty(parentId)) ? GetParentName(parentId) : null;
              // A null parent becomes the StringTable.R() value so the ordinal sort below has a
              // non-null key.
              attachedEntries.Add(((parentId ?? StringTable.R()), new SelectionOption {
                Label = cardName,
                ParentLabel = parentName,
                EntityId = address.entityID,
                OnSelect = () => {
                  this.SelectAttachedEntity(address, cardName, parentId);
                },
              }));
            }
          }
        }
        // Stable ordinal sort by parent id keeps each parent's cards together in their original
        // order.
        attachedEntries = attachedEntries.OrderBy(k => k.Item1, StringComparer.Ordinal).ToList();
        foreach (var entry in attachedEntries) {
          this.options.Add(entry.Item2);
        }
      } else {
        System.Collections.Generic.Dictionary<string, List<string>> idsByName = new System.Collections.Generic.Dictionary<System.String, List<System.String>>();
        System.Collections.Generic.List<string> cardNames = new List<System.String>();
        foreach (MatchLogic.SelectionGroup selectionGroup in selection.selectionGroups) {
          if (selectionGroup != null) {
            foreach (EntityOption entityOption in selectionGroup.validOptions) {
              string entityID = entityOption.cardAddress.entityID;
              string cardName = GetCardName(entityID);
              List<string> ids;
              if (!idsByName.TryGetValue(cardName, out ids)) {
                ids = new List<string>();
                idsByName[cardName] = ids;
                cardNames.Add(cardName);
              }
              ids.Add(entityID);
            }
          }
        }
        foreach (string cardName in cardNames) {
          // Each entry's OnSelect searches by name for any unselected copy, so the first id in
          // ChildIds is only used for details and the selected marker.
          string capturedName = cardName;
          this.options.Add(new SelectionOption {
            Label = cardName,
            EntityId = idsByName[cardName][0],
            ChildIds = idsByName[cardName],
            OnSelect = () => {
              this.SelectEntityByName(capturedName);
            },
          });
        }
      }
      if (this.entityMax > 1) {
        this.options.Add(new SelectionOption {
          Label = StringTable.Fa(),
          IsSubmit = true,
          OnSelect = this.SubmitEntities,
        });
      }
      // Fallback title: one form when exactly entityMax picks are required, another for up to
      // entityMax, and a third for a single pick.
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = ((this.entityMax > 1) ? ((this.entityMin == this.entityMax) ? string.Format(StringTable.Fq(), this.entityMax) : string.Format(StringTable.FQ(), this.entityMax)) : StringTable.Fp());
      }
    }
    /// <summary>
    /// Returns null when the lookup gives an empty name or the value GetCardName returns on
    /// failure, so callers show no parent label rather than an unknown one.
    /// </summary>
    private static string GetParentName(string entityId) {
      string cardName = GetCardName(entityId);
      if (!string.IsNullOrEmpty(cardName) && !(cardName == StringTable.E())) {
        return cardName;
      }
      return null;
    }
    /// <summary>
    /// Refreshes the placement context, finds the card and aims the targeting handler at it. On a
    /// board attached menu, a card that could not be targeted, was not already selected and has a
    /// parent is stored as pending. Reset then keeps retrying it through RetryPendingAttachment
    /// instead of speaking a result now.
    /// </summary>
    private void SelectAttachedEntity(MatchLogic.CardAddress address, string label, string parentEid) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int previousCount = this.CountSelected();
      bool wasSelected = this.IsEntitySelected(address.entityID);
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      // The attached-menu case asks the manager for the card by id; the other branch prefers the
      // FTUE focused card and then searches the selection owners.
      Card3D card = this.isAttachedMenu ? this.matchManager.GetCard(address.entityID, default(MatchLogic.BoardPos), -1, true, false) : this.FindCard(address, FTUEMatchManager.Instance == null ? null : FTUEMatchManager.Instance.focusedCard);
      if (card == null) {
        this.screens.Speech.A(StringTable.Fr(), true);
        FileLogger.Log(StringTable.FS() + address.entityID);
        return;
      }
      // Swaps in an equivalent card the selection owner exposes for targeting when the looked-up
      // one is not among them.
      card = ResolveTargetableCard(card);
      bool targeted = false;
      try {
        targeted = targetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Fs() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.FT(), new object[] {
      address.entityID,
      this.isAttachedMenu,
      targeted,
      wasSelected,
      card.owner?.GetType().Name ?? StringTable.cg(),
      }) + (targeted ? StringTable.R() : StringTable.Ft() + this.DescribeTargeting(card) + StringTable.FD()));
      // Retrying needs the parent's attachments shown first, so the parent id is stored alongside
      // the entity and the counter restarts at 0.
      if (!targeted && !wasSelected && this.boardAttachedMenu != null && !string.IsNullOrEmpty(parentEid)) {
        this.pendingEntityId = address.entityID;
        this.pendingParentId = parentEid ?? StringTable.R();
        this.pendingAttempts = 0;
        FileLogger.Log(StringTable.FU() + address.entityID + StringTable.Fu() + parentEid);
        return;
      }
      this.AnnounceSelectionResult(previousCount, label, targeted);
    }
    /// <summary>
    /// Compares the selection count before and after a pick. A rise with entityMax 1 submits the
    /// overlay; for example, count 0 to 1 with max 1 submits. A rise otherwise speaks the label
    /// with the count and max, a fall speaks the label as removed with the new count, and no change
    /// speaks according to whether targeting succeeded.
    /// </summary>
    private void AnnounceSelectionResult(int previousCount, string label, bool targeted) {
      int currentCount = this.CountSelected();
      this.selectedCount = currentCount;
      if (currentCount > previousCount) {
        if (this.entityMax == 1) {
          this.submitted = true;
          this.entityOverlay?.SubmitClicked();
          return;
        }
        this.screens.Speech.A(string.Format(StringTable.FV(), label, currentCount, this.entityMax), true);
        return;
      }
      else {
        if (currentCount < previousCount) {
          this.screens.Speech.A(string.Format(StringTable.Fv(), label, currentCount), true);
          return;
        }
        this.screens.Speech.A(targeted ? StringTable.FW() : StringTable.Fr(), true);
        return;
      }
    }
    /// <summary>
    /// Runs once per Reset call. It first waits until the board attached menu is distributing from
    /// the pending parent, and only then tries to target the pending card on each call. Both phases
    /// share one counter and give up at 120 calls.
    /// </summary>
    private void RetryPendingAttachment() {
      if (this.matchManager == null || string.IsNullOrEmpty(this.pendingEntityId)) {
        this.pendingEntityId = StringTable.R();
        this.pendingParentId = StringTable.R();
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      try {
        targetingHandler?.RefreshPlacementContext();
      } catch {}
      if (this.boardAttachedMenu != null && !string.IsNullOrEmpty(this.pendingParentId)) {
        string endpointId = null;
        try {
          endpointId = ((ICardDistributor)this.boardAttachedMenu.GetAttachmentDistributor())?.CurrentDistributingEndpoint?.EndpointID;
        } catch {}
        if (endpointId != this.pendingParentId) {
          // Acts on calls 0, 8, 16 and so on, with waits between. If another endpoint is showing,
          // its cards are returned to the tiny board; if none is showing, the parent card is
          // clicked to open it.
          if (this.pendingAttempts % 8 == 0) {
            if (!string.IsNullOrEmpty(endpointId)) {
              try {
                this.boardAttachedMenu.ReturnCardsInSelectionModeToTinyBoard();
              } catch (Exception e) {
                FileLogger.LogError(StringTable.Fw() + e.Message);
              }
            } else {
              Card3D parentCard = this.matchManager.GetCard(this.pendingParentId, default(MatchLogic.BoardPos), -1, true, false);
              if (parentCard != null) {
                this.ClickCard(parentCard);
              }
            }
          }
          if (++this.pendingAttempts >= 120) {
            this.AbandonPendingAttachment();
          }
          return;
        }
      }
      int previousCount = this.CountSelected();
      Card3D card = this.matchManager.GetCard(this.pendingEntityId, default(MatchLogic.BoardPos), -1, true, false);
      if (card != null) {
        card = ResolveTargetableCard(card);
      }
      bool targeted = false;
      if (card != null && targetingHandler != null) {
        try {
          targeted = targetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.FX() + e.Message);
        }
      }
      if (targeted) {
        // The spoken label is taken from the option whose EntityId matches the pending card, with
        // the failed-name value as fallback.
        string label = this.options.FirstOrDefault(this.IsPendingOption)?.Label ?? StringTable.E();
        this.pendingEntityId = StringTable.R();
        this.pendingParentId = StringTable.R();
        this.AnnounceSelectionResult(previousCount, label, true);
        return;
      }
      if (++this.pendingAttempts >= 120) {
        this.AbandonPendingAttachment();
        return;
      }
    }
    /// <summary>
    /// Clearing the pending ids hands Reset back to normal key handling.
    /// </summary>
    private void AbandonPendingAttachment() {
      FileLogger.Log(StringTable.Fx() + this.pendingEntityId + StringTable.FY() + this.pendingParentId + StringTable.Cy());
      this.pendingEntityId = StringTable.R();
      this.pendingParentId = StringTable.R();
      this.screens.Speech.A(StringTable.Fy(), true);
    }
    /// <summary>
    /// The override click listener takes precedence over the normal one. Returns true once a
    /// listener was called, and false when the card has no interactions or listeners, or when the
    /// call throws.
    /// </summary>
    private bool ClickCard(Card3D card) {
      CardInteractions interactions = card.Interactions;
      if (interactions == null) {
        return false;
      }
      try {
        if (interactions.OverrideClickListener != null) {
          ((ICardClickListener)interactions.OverrideClickListener).OnCardClicked(card, false);
          return true;
        }
        if (interactions.CardClickListener != null) {
          interactions.CardClickListener.OnCardClicked(card, false);
          return true;
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FZ() + e.Message);
      }
      return false;
    }
    /// <summary>
    /// Scans the selected options of every group; false when no entity selection is active, as in
    /// board, promotion and prize menus.
    /// </summary>
    private bool IsEntitySelected(string entityId) {
      return this.entitySelection != null && this.entitySelection.selectionGroups.Any(group => group.selectedOptions.Any(option => option.entityID == entityId));
    }
    /// <summary>
    /// Not ready while the card's positioner is animating, or while it is the FTUE focused card and
    /// has not finished focusing. An exception during the checks counts as ready.
    /// </summary>
    private static bool IsCardReady(Card3D card) {
      if (card == null) {
        return false;
      }
      try {
        if (card.positioner != null && card.positioner.isAnimating) {
          return false;
        }
        Card3D focusedCard = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
        if (focusedCard != null && focusedCard == card && !card.cardFocused) {
          return false;
        }
      } catch {}
      return true;
    }
    private void Defer(Action action) {
      this.deferredAction = action;
    }
    /// <summary>
    /// Builds diagnostic text for a failed target. The FTUE permission is read through a private
    /// method by reflection and counts as permitted when the method is missing or throws.
    /// </summary>
    private string DescribeTargeting(Card3D card) {
      try {
        CardTargetingHandler cardTargetingHandler = this.matchManager?.TargetingHandler;
        string contextLabel = (cardTargetingHandler == null) ? StringTable.Fz() : cardTargetingHandler.CurrentContextLabel;
        bool anyTargetable = cardTargetingHandler != null && cardTargetingHandler.AreAnyCardsTargetable;
        FTUEMatchManager ftue = FTUEMatchManager.Instance;
        if (ftue == null) {
          return string.Format(StringTable.fA(), contextLabel, anyTargetable);
        }
        string focusedId = (ftue.focusedCard == null) ? StringTable.cg() : ftue.focusedCard.entityID;
        bool ftuePermits;
        try {
          if (ftuePermitMethod == null) {
            ftuePermitMethod = typeof(FTUEMatchManager).GetMethod(StringTable.fa(), BindingFlags.Instance | BindingFlags.NonPublic);
          }
          ftuePermits = ftuePermitMethod == null || (bool)ftuePermitMethod.Invoke(ftue, new object[] {
            card,
          });
        } catch {
          ftuePermits = true;
        }
        return string.Format(StringTable.fB(), new object[] {
        contextLabel,
        anyTargetable,
        focusedId,
        card.blockDrag,
        ftuePermits,
        });
      } catch (Exception e) {
        return StringTable.fb() + e.Message;
      }
    }
    /// <summary>
    /// Refreshes the placement context and finds an unselected card with this name. If the card is
    /// still animating or focusing, the same call is deferred to the next Reset and repeats until
    /// the card is ready. A missing card speaks the name with the current count and max.
    /// </summary>
    private void SelectEntityByName(string name) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int previousCount = this.CountSelected();
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      Card3D card = this.FindSelectableCard(name);
      if (card != null && !IsCardReady(card)) {
        this.Defer(() => {
          this.SelectEntityByName(name);
        });
        return;
      }
      if (card == null) {
        this.screens.Speech.A(string.Format(StringTable.fC(), name, this.CountSelected(), this.entityMax), true);
        FileLogger.Log(string.Format(StringTable.fc(), name, this.CountSelected(), this.entityMax));
        return;
      }
      bool targeted = false;
      try {
        targeted = targetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fD() + e.Message);
      }
      // When targeting did not succeed, the log line also carries the targeting-state description.
      FileLogger.Log(string.Format(StringTable.fd(), name, targeted, card.entityID) + (targeted ? StringTable.R() : StringTable.Ft() + this.DescribeTargeting(card) + StringTable.FD()));
      this.AnnounceSelectionResult(previousCount, name, targeted);
    }
    /// <summary>
    /// Tries the group's unselected ids in list order and stops at the first that targets. For
    /// example, with ids a, b and c where a is already selected, b is tried and then c only if b
    /// fails. If any candidate is not ready, the whole call is deferred rather than skipping to the
    /// next copy.
    /// </summary>
    private void SelectEntityGroup(string name, string parentId, List<string> entityIds) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int previousCount = this.CountSelected();
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      bool targeted = false;
      string targetedId = StringTable.R();
      foreach (string entityID in entityIds) {
        if (!this.IsEntitySelected(entityID)) {
          Card3D card = this.matchManager.GetCard(entityID, default(MatchLogic.BoardPos), -1, true, false);
          if (!(card == null)) {
            card = ResolveTargetableCard(card);
            if (!IsCardReady(card)) {
              this.Defer(() => {
                this.SelectEntityGroup(name, parentId, entityIds);
              });
              return;
            }
            try {
              targeted = targetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
            } catch (Exception e) {
              FileLogger.LogError(StringTable.fE() + e.Message);
            }
            if (targeted) {
              targetedId = entityID;
              break;
            }
          }
        }
      }
      FileLogger.Log(string.Format(StringTable.fe(), new object[] {
      name,
      parentId,
      targeted,
      targetedId,
      this.CountSelected(),
      this.entityMax,
      }));
      // Nothing targeted and no change in count speaks the same not-available message as
      // SelectEntityByName; otherwise the normal result is spoken.
      if (!targeted && this.CountSelected() == previousCount) {
        this.screens.Speech.A(string.Format(StringTable.fC(), name, this.CountSelected(), this.entityMax), true);
        return;
      }
      this.AnnounceSelectionResult(previousCount, name, targeted);
    }
    /// <summary>
    /// Searches selection owners whose held cards are not treated as selected, then the overlay's
    /// hand when it provides one. The FTUE focused card wins as soon as it is met; otherwise the
    /// first unselected match is kept. The hand is searched only when the owners gave nothing, and
    /// an exception returns whatever match was found before it.
    /// </summary>
    private Card3D FindSelectableCard(string name) {
      var ftue = FTUEMatchManager.Instance;
      var focus = (ftue != null) ? ftue.focusedCard : null;
      Card3D fallback = null;
      try {
        var owners = UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None);
        foreach (var owner in owners) {
          if (owner == null || owner.AreHeldCardsConsideredSelected) {
            continue;
          }
          foreach (Card3D candidate in owner.GetCardsAccessibleForTargeting()) {
            if (candidate == null) {
              continue;
            }
            if (GetCardName(candidate.entityID) != name) {
              continue;
            }
            if (!this.IsEntitySelected(candidate.entityID)) {
              if (focus != null && candidate == focus) {
                return candidate;
              }
              if (fallback == null) {
                fallback = candidate;
              }
            }
          }
        }

        if (fallback != null) {
          return fallback;
        }

        var handProvider = this.entityOverlay as IHandProvider;
        if (handProvider != null) {
          var hand = handProvider.Hand;
          if (hand != null) {
            foreach (Card3D candidate in hand.GetCardsAccessibleForTargeting()) {
              if (candidate == null) {
                continue;
              }
              if (GetCardName(candidate.entityID) != name) {
                continue;
              }
              if (!this.IsEntitySelected(candidate.entityID)) {
                if (focus != null && candidate == focus) {
                  return candidate;
                }
                if (fallback == null) {
                  fallback = candidate;
                }
              }
            }
          }
        }
      } catch (Exception e) {
        FileLogger.LogWarning(StringTable.fF() + e.Message);
      }
      return fallback;
    }
    /// <summary>
    /// Runs as the submit entry's action for multi-pick entity overlays; exceptions are only logged
    /// and submitted stays false.
    /// </summary>
    private void SubmitEntities() {
      if (this.entityOverlay == null) {
        return;
      }
      try {
        this.entityOverlay.SubmitClicked();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.ff() + e.Message);
      }
    }
    /// <summary>
    /// If the card belongs to a selection owner but is not in that owner's targetable list, returns
    /// the first targetable card with the same ArchetypeID. int.MinValue marks a card without data,
    /// which skips the archetype search. Any other case returns the card unchanged.
    /// </summary>
    private static Card3D ResolveTargetableCard(Card3D card) {
      SelectionCardOwner selectionCardOwner = card.owner as SelectionCardOwner;
      if (selectionCardOwner == null) {
        return card;
      }
      try {
        var cardsAccessibleForTargeting = selectionCardOwner.GetCardsAccessibleForTargeting();
        foreach (Card3D ownedCard in cardsAccessibleForTargeting) {
          // The cast to object compares references directly instead of using Unity's overloaded
          // equality.
          if ((object)ownedCard == card) {
            return card;
          }
        }
        int archetypeId = (card.cardDataRow == null) ? int.MinValue : card.cardDataRow.ArchetypeID;
        if (archetypeId != int.MinValue) {
          foreach (Card3D candidate in cardsAccessibleForTargeting) {
            if (candidate != null && candidate.cardDataRow != null && candidate.cardDataRow.ArchetypeID == archetypeId) {
              return candidate;
            }
          }
        }
      } catch (Exception e) {
        FileLogger.LogWarning(StringTable.fG() + e.Message);
      }
      return card;
    }
    /// <summary>
    /// Prefers the focused card, then a card with the same entity id held by an unselected
    /// selection owner, and finally asks the manager using the full address including position and
    /// index.
    /// </summary>
    private Card3D FindCard(MatchLogic.CardAddress addr, Card3D focused) {
      if (focused != null) {
        return focused;
      }
      foreach (SelectionCardOwner selectionCardOwner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None)) {
        if (!(selectionCardOwner == null)) {
          if (!selectionCardOwner.AreHeldCardsConsideredSelected) {
            foreach (Card3D ownedCard in ((BaseCardOwner)selectionCardOwner).GetOwnedCards()) {
              if (ownedCard != null && ownedCard.entityID == addr.entityID) {
                return ownedCard;
              }
            }
          }
        }
      }
      if (this.matchManager == null) {
        return null;
      }
      return this.matchManager.GetCard(addr.entityID, addr.pos, addr.index, true, false);
    }
    /// <summary>
    /// Uses only the first selection group, with at least one pick allowed. No submit entry is
    /// added because SelectBoardCard confirms the menu once the maximum is reached.
    /// </summary>
    private void BuildBoardOptions(BoardSelectionMenu menu, MatchLogic.EntitySelection selection) {
      MatchLogic.SelectionGroup selectionGroup = (selection.selectionGroups.Count > 0) ? selection.selectionGroups[0] : null;
      if (selectionGroup == null) {
        return;
      }
      this.boardMenu = menu;
      this.boardGroup = selectionGroup;
      this.maxSelections = ((selectionGroup.maxAmount >= 1) ? selectionGroup.maxAmount : 1);
      foreach (EntityOption entityOption in selectionGroup.validOptions) {
        string sourceID = entityOption.cardAddress.entityID;
        this.options.Add(new SelectionOption {
          Label = GetCardName(sourceID),
          OnSelect = () => {
            this.SelectBoardCard(sourceID);
          },
          EntityId = sourceID,
        });
      }
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = ((this.maxSelections > 1) ? string.Format(StringTable.fH(), this.maxSelections) : StringTable.fg());
      }
    }
    /// <summary>
    /// Clicks the card through its override click listener only; without one a warning is logged
    /// and a message spoken. If the click closed the menu the request counts as submitted. Reaching
    /// the maximum confirms through a private method; otherwise the count, the max and the
    /// remaining picks are spoken, e.g. 1 of 3 with 2 left.
    /// </summary>
    private void SelectBoardCard(string entityId) {
      if (this.boardMenu == null || this.boardGroup == null || this.matchManager == null) {
        return;
      }
      Card3D card = this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      IOverrideCardClickListener overrideCardClickListener = (card == null || card.Interactions == null) ? null : card.Interactions.OverrideClickListener;
      if (card == null || overrideCardClickListener == null) {
        FileLogger.LogWarning(StringTable.fh() + entityId + StringTable.fI() + ((card == null) ? StringTable.cg() : StringTable.fi()) + StringTable.Cy());
        this.screens.Speech.A(StringTable.fJ(), true);
        return;
      }
      try {
        ((ICardClickListener)overrideCardClickListener).OnCardClicked(card, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fj() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.fK(), entityId, this.boardGroup.selectedOptions.Count, this.IsHandlerOpen()));
      if (!this.IsHandlerOpen()) {
        this.submitted = true;
        return;
      }
      this.selectedCount = this.boardGroup.selectedOptions.Count;
      if (this.selectedCount >= this.maxSelections) {
        this.submitted = true;
        this.ConfirmBoardSelection();
        return;
      }
      this.screens.Speech.A(string.Format(StringTable.fk(), this.selectedCount, this.maxSelections, this.maxSelections - this.selectedCount), true);
    }
    /// <summary>
    /// The confirm method is private and found by name at each call; if it is missing nothing
    /// happens.
    /// </summary>
    private void ConfirmBoardSelection() {
      try {
        (typeof(BoardSelectionMenu).GetMethod(StringTable.fL(), BindingFlags.Instance | BindingFlags.NonPublic))?.Invoke(this.boardMenu, null);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fl() + e.Message);
      }
    }
    /// <summary>
    /// Needs the card database and the current match info. Each option's actionSourceID is parsed
    /// as an int and used as the database row key, and its GUID must resolve to a CardAction;
    /// options failing either check are skipped. capturedIndex is the position in
    /// selection.options, so skipped options do not shift the index the overlay receives.
    /// </summary>
    private void BuildActionOptions(ActionSelectionOverlay overlay, MatchLogic.ActionSelection selection, MatchLogic.PlayerSelection request) {
      CardDatabaseManager cardDatabase = ManagerSingleton<CardDatabaseManager>.instance;
      RainierClientSDK.MatchInfo currentMatch = NetworkMatchController.currentMatchInfo;
      if (cardDatabase == null || currentMatch == null || selection.options == null) {
        return;
      }
      // Costs are included in labels only when the display mode is not 0.
      bool showCost = selection.energyFillDisplayMode != 0;
      string originName = GetCardName(request.originCardEntityID);
      for (int optionIndex = 0; optionIndex < selection.options.Count; optionIndex++) {
        MatchLogic.ActionOption actionOption = selection.options[optionIndex];
        int dataIndex;
        if (actionOption != null && int.TryParse(actionOption.actionSourceID, out dataIndex)) {
          CardDatabase.DataAccess.CardActionDataRow cardActionDataRow = cardDatabase.TryGetActionFromDatabase(dataIndex);
          MatchLogic.CardAction cardAction = currentMatch.GetAction(actionOption.actionGUID) as MatchLogic.CardAction;
          if (cardActionDataRow != null && cardAction != null) {
            int capturedIndex = optionIndex;
            string parentName = GetParentName(actionOption.parentEntityID) ?? StringTable.R();
            this.options.Add(new SelectionOption {
              Label = FormatAction(cardActionDataRow, cardAction, showCost),
              ParentLabel = ((parentName.Length > 0 && parentName != originName) ? parentName : null),
              EntityId = actionOption.parentEntityID,
              OnSelect = () => {
                this.submitted = true;
                overlay.SelectOption(capturedIndex);
              },
            });
          }
        }
      }
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = StringTable.fM();
      }
      // The origin name prefixes the title unless its lookup returned the failure value.
      if (originName != StringTable.E()) {
        this.title = originName + StringTable.m() + this.title;
      }
    }
    /// <summary>
    /// Uses the override name when one is set and cached, otherwise the row name, and falls back to
    /// the action's own name when that is blank. Name, optional cost and damage are joined, then
    /// the body text follows when non-empty.
    /// </summary>
    private static string FormatAction(CardDatabase.DataAccess.CardActionDataRow row, MatchLogic.CardAction action, bool showCost) {
      string name = string.IsNullOrEmpty(action.overrideNameLocID) ? row.Name : (LocalizationCache.GetCachedString(action.overrideNameLocID) ?? row.Name);
      if (string.IsNullOrWhiteSpace(name)) {
        name = ((MatchLogic.MatchAction)action).actionName;
      }
      string body = string.IsNullOrEmpty(action.overrideBodyLocID) ? (row.Text ?? StringTable.R()) : (LocalizationCache.GetCachedString(action.overrideBodyLocID) ?? StringTable.R());
      List<string> parts = new System.Collections.Generic.List<string> {
        CardTextHelper.ReplaceSymbols(name).Trim(),
      };
      if (showCost) {
        string cost = CardDisplayHelpers.FormatCostSymbols(row.Cost);
        if (cost.Length > 0) {
          parts.Add(cost);
        }
      }
      if (!string.IsNullOrEmpty(row.Damage)) {
        parts.Add(row.Damage + StringTable.M());
      }
      string summary = string.Join(StringTable.d(), parts);
      // TrimEnd removes every trailing period, e.g. a body ending in three periods loses all
      // three.
      body = CardTextHelper.ReplaceSymbols(body).Trim().TrimEnd(new char[] {
      '.',
      });
      if (body.Length <= 0) {
        return summary;
      }
      return summary + StringTable.m() + body;
    }
    /// <summary>
    /// Uses the first group only and adds no submit entry; PromoteCard acts on each choice
    /// directly.
    /// </summary>
    private void BuildPromotionOptions(ActivePromotionDragMenu menu, MatchLogic.EntitySelection selection) {
      MatchLogic.SelectionGroup selectionGroup = (selection.selectionGroups.Count > 0) ? selection.selectionGroups[0] : null;
      if (selectionGroup == null) {
        return;
      }
      this.promotionMenu = menu;
      this.promotionGroup = selectionGroup;
      this.maxSelections = ((selectionGroup.maxAmount >= 1) ? selectionGroup.maxAmount : 1);
      foreach (EntityOption entityOption in selectionGroup.validOptions) {
        string sourceID = entityOption.cardAddress.entityID;
        this.options.Add(new SelectionOption {
          Label = GetCardName(sourceID),
          OnSelect = () => {
            this.PromoteCard(sourceID);
          },
          EntityId = sourceID,
        });
      }
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = StringTable.fm();
      }
    }
    /// <summary>
    /// The FTUE focused card, when present, is used in place of the chosen id. After targeting, a
    /// closed menu counts as submitted. If the menu is still open, any target just made is cleared,
    /// and a fixed message is spoken.
    /// </summary>
    private void PromoteCard(string entityId) {
      if (this.promotionMenu == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      Card3D focusedCard = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
      Card3D card = focusedCard ?? this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fN() + e.Message);
      }
      bool targetable = card != null && targetingHandler.IsCardTargetable(card);
      bool targeted = false;
      if (card != null && targetable) {
        try {
          targeted = targetingHandler.TryTargetCard(card, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.fn() + e.Message);
        }
      }
      FileLogger.Log(StringTable.fO() + entityId + StringTable.fo() + ((focusedCard == null) ? StringTable.cg() : focusedCard.entityID) + StringTable.G() + string.Format(StringTable.fP(), new object[] {targetable,
      targeted,
      this.promotionMenu.IsAutoPlacementSupported,
      this.IsHandlerOpen(),
      }));
      if (!this.IsHandlerOpen()) {
        this.submitted = true;
        return;
      }
      if (targeted) {
        try {
          targetingHandler.ClearTarget(false, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.fp() + e.Message);
        }
      }
      this.screens.Speech.A(StringTable.fQ(), true);
    }
    /// <summary>
    /// Starts the distribution flow with no selection cap and builds the source list silently;
    /// announcing is left to the opening path.
    /// </summary>
    private void BeginDistribution(AttachmentDistributionSelectionMenu menu, MatchLogic.ReparentSelection selection) {
      this.distributionMenu = menu;
      this.reparentSelection = selection;
      this.maxSelections = 0;
      this.BuildDistributionSources(false);
    }
    /// <summary>
    /// Lists reparent options that have an entity but no new parent yet, grouped by card name in
    /// first-seen order, and always appends a submit entry. The index returns to the first entry,
    /// and the title is replaced.
    /// </summary>
    private void BuildDistributionSources(bool announce = true) {
      this.options.Clear();
      this.reparentSourceName = null;
      if (this.reparentSelection != null) {
        System.Collections.Generic.Dictionary<string, List<string>> idsByName = new Dictionary<System.String, List<System.String>>();
        System.Collections.Generic.List<string> cardNames = new List<System.String>();
        foreach (MatchLogic.ReparentOption reparentOption in this.reparentSelection.reparentOptions) {
          // An empty newParentEntityID marks a card that has not been placed yet, so cards already
          // moved drop out of later rebuilds.
          if (reparentOption != null && !string.IsNullOrEmpty(reparentOption.entityID) && string.IsNullOrEmpty(reparentOption.newParentEntityID)) {
            string cardName = GetCardName(reparentOption.entityID);
            List<string> ids;
            if (!idsByName.TryGetValue(cardName, out ids)) {
              ids = new List<string>();
              idsByName[cardName] = ids;
              cardNames.Add(cardName);
            }
            ids.Add(reparentOption.entityID);
          }
        }
        foreach (string groupName in cardNames) {
          string sourceName = groupName;
          this.options.Add(new SelectionOption {
            Label = groupName,
            ChildIds = idsByName[groupName],
            OnSelect = () => {
              this.SelectDistributionSource(sourceName);
            },
          });
        }
      }
      this.options.Add(new SelectionOption {
        Label = StringTable.Fa(),
        IsSubmit = true,
        OnSelect = this.FinishDistribution,
      });
      this.index = 0;
      this.title = StringTable.fq();
      if (announce) {
        this.AnnounceAll();
      }
    }
    private void SelectDistributionSource(string sourceName) {
      this.reparentSourceName = sourceName;
      this.BuildDistributionTargets();
    }
    /// <summary>
    /// Lists the valid receivers for one card of the chosen source name. Only receivers that are
    /// Card3D are kept, and under FTUE secondary targeting the FTUE permission check filters them
    /// further. A back entry returns to the source list, and the title carries the source name and
    /// how many unplaced copies remain.
    /// </summary>
    private void BuildDistributionTargets() {
      this.options.Clear();
      Card3D targetCard = this.FindDistributionSourceCard(this.reparentSourceName);
      int sourceCount = this.CountDistributionSources(this.reparentSourceName);
      if (targetCard != null && this.distributionMenu != null && this.matchManager != null) {
        try {
          this.matchManager.TargetingHandler?.RefreshPlacementContext();
        } catch (Exception e) {
          FileLogger.LogError(StringTable.fR() + e.Message);
        }
        var rawReceivers = this.distributionMenu.ValidPlacementReceivers(targetCard)
          .Select(r => r as Card3D)
          .Where(c => c != null)
          .Select(c => c);

        bool includeValidation = FtueState.HasSecondaryTargeting(this.matchManager) && FTUEMatchManager.Instance != null;
        if (includeValidation) {
          // The filter is lazy, so IsReceivableInFtue runs while the loop below enumerates the
          // receivers.
          rawReceivers = rawReceivers.Where(c => this.IsReceivableInFtue(c));
        }

        foreach (Card3D receiverCard in rawReceivers) {
          string entityID = receiverCard.entityID;
          this.options.Add(new SelectionOption {
            Label = GetCardName(entityID),
            EntityId = entityID,
            OnSelect = () => {
              this.SelectDistributionTarget(entityID);
            },
          });
        }
      }
      this.options.Add(new SelectionOption {
        Label = StringTable.eB(),
        OnSelect = this.ShowDistributionSources,
      });
      this.index = 0;
      this.title = string.Format(StringTable.fr(), this.reparentSourceName ?? StringTable.aA(), sourceCount);
      this.AnnounceAll();
    }
    /// <summary>
    /// If the source card has gone, for example because every copy was already placed, it speaks a
    /// notice and returns to the source list.
    /// </summary>
    private void SelectDistributionTarget(string entityId) {
      if (this.distributionMenu == null || this.matchManager == null) {
        return;
      }
      Card3D sourceCard = this.FindDistributionSourceCard(this.reparentSourceName);
      if (sourceCard == null) {
        this.screens.Speech.A(StringTable.fS(), true);
        this.BuildDistributionSources(true);
        return;
      }
      Card3D targetCard = this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      if (targetCard == null) {
        this.screens.Speech.A(StringTable.fs(), true);
        return;
      }
      this.StartDistributionDrag(sourceCard, targetCard);
    }
    /// <summary>
    /// Prefers the FTUE focused card when it is an unplaced source whose name matches; otherwise
    /// returns the first unplaced source with that name. A null name matches any source.
    /// </summary>
    private Card3D FindDistributionSourceCard(string sourceName) {
      if (this.matchManager == null || this.reparentSelection == null) {
        return null;
      }
      Card3D focusedCard = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
      if (focusedCard != null && this.reparentSelection.reparentOptions.Any(o => o != null && o.entityID == focusedCard.entityID && string.IsNullOrEmpty(o.newParentEntityID))) {
        if (sourceName == null || GetCardName(focusedCard.entityID) == sourceName) {
          return focusedCard;
        }
      }
      foreach (MatchLogic.ReparentOption reparentOption in this.reparentSelection.reparentOptions) {
        if (reparentOption != null && !string.IsNullOrEmpty(reparentOption.entityID) && string.IsNullOrEmpty(reparentOption.newParentEntityID)) {
          if (sourceName == null || !(GetCardName(reparentOption.entityID) != sourceName)) {
            return this.matchManager.GetCard(reparentOption.entityID, default(MatchLogic.BoardPos), -1, true, false);
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Counts unplaced reparent options with the given name, or all unplaced ones when the name is
    /// null.
    /// </summary>
    private int CountDistributionSources(string sourceName) {
      if (this.reparentSelection == null) {
        return 0;
      }
      int count = 0;
      foreach (MatchLogic.ReparentOption reparentOption in this.reparentSelection.reparentOptions) {
        if (reparentOption != null && !string.IsNullOrEmpty(reparentOption.entityID) && string.IsNullOrEmpty(reparentOption.newParentEntityID)) {
          if (sourceName == null || !(GetCardName(reparentOption.entityID) != sourceName)) {
            count++;
          }
        }
      }
      return count;
    }
    /// <summary>
    /// Any exception while asking FTUE counts as permitted, so the receiver stays listed.
    /// </summary>
    private bool IsReceivableInFtue(Card3D card) {
      try {
        return FTUEMatchManager.Instance.DoesFTUEPermitCardReceivability(card);
      } catch {
        return true;
      }
    }
    /// <summary>
    /// Aims the targeting handler at the source with the distribution initiator and records the
    /// receiver. Reset then drives UpdateDistributionDrag until placement is armed. An untargetable
    /// source or a failed target speaks a notice and rebuilds the source list.
    /// </summary>
    private void StartDistributionDrag(Card3D source, Card3D target) {
      if (this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (!targetingHandler.IsCardTargetable(source)) {
        this.screens.Speech.A(StringTable.fT(), true);
        this.BuildDistributionSources(true);
        return;
      }
      // Disarmed before targeting so a placement left armed from an earlier drag cannot fire on
      // this one.
      this.distributionInitiator.DisarmPlacement();
      if (!targetingHandler.TryTargetCard(source, this.distributionInitiator, false)) {
        this.screens.Speech.A(StringTable.ft(), true);
        this.BuildDistributionSources(true);
        return;
      }
      this.distributionCard = source;
      this.distributionReceiver = target;
      this.distributionInitiator.SetReceiver(target);
      this.distributionDragActive = true;
      this.distributionFrames = 0;
      this.screens.Speech.A(StringTable.fU() + GetCardName(target.entityID), true);
    }
    /// <summary>
    /// Runs on each Reset call during a drag, setting the receiver again every time. On the second
    /// call (frames 0 to 1, then to 2) it arms placement, ends the drag, and rebuilds the source
    /// list if the menu is still open. A missing manager or receiver cancels the drag instead.
    /// </summary>
    private void UpdateDistributionDrag() {
      if (this.matchManager == null || this.distributionReceiver == null) {
        this.CancelDistributionDrag();
        return;
      }
      this.distributionInitiator.SetReceiver(this.distributionReceiver);
      if (++this.distributionFrames >= 2) {
        this.distributionInitiator.ArmPlacement();
        this.distributionDragActive = false;
        this.distributionReceiver = null;
        this.distributionCard = null;
        if (this.IsHandlerOpen()) {
          this.BuildDistributionSources(true);
        }
      }
    }
    /// <summary>
    /// Clears the target and disarms placement before rebuilding, so the menu is left with nothing
    /// targeted.
    /// </summary>
    private void CancelDistributionDrag() {
      try {
        this.matchManager?.TargetingHandler.ClearTarget(false, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fu() + e.Message);
      }
      this.distributionInitiator.DisarmPlacement();
      this.distributionDragActive = false;
      this.distributionReceiver = null;
      this.distributionCard = null;
      if (this.IsHandlerOpen()) {
        this.BuildDistributionSources(true);
      }
    }
    /// <summary>
    /// Invokes a private menu method by name with the enum value whose underlying number is 0. The
    /// value is built from the parameter's own type with Enum.ToObject because Invoke needs an
    /// argument of that enum type. submitted is set first, so keys stop even if the call throws.
    /// </summary>
    private void FinishDistribution() {
      if (this.distributionMenu == null) {
        return;
      }
      this.submitted = true;
      try {
        MethodInfo method = typeof(AttachmentDistributionSelectionMenu).GetMethod(StringTable.fV(), BindingFlags.Instance | BindingFlags.NonPublic);
        if (method != null) {
          Type parameterType = method.GetParameters()[0].ParameterType;
          method.Invoke(this.distributionMenu, new object[] {
            Enum.ToObject(parameterType, 0),
          });
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fv() + e.Message);
      }
    }
    /// <summary>
    /// Reads the menu's constraint evaluator from a private field. If the damage controller is
    /// already distributing from an endpoint other than the StringTable.fw value while damage is
    /// being moved, that endpoint becomes the source. Targeting events are hooked before the first
    /// option build.
    /// </summary>
    private void BeginDamage(ReparentDamageMenu menu, DamageSelection selection) {
      this.damageMenu = menu;
      this.damageSelection = selection;
      this.damageEvaluator = (damageEvaluatorField?.GetValue(menu) as ReparentDamageConstraintEvaluator);
      if (this.damageEvaluator == null) {
        FileLogger.LogError(StringTable.fW());
      }
      this.damageSourceId = null;
      this.damageSourceArmed = false;
      this.damagePlaced = false;
      this.damageDragPending = false;
      this.pendingDamageAction = null;
      string endpointId = this.GetDistributingEndpointId();
      if (selection.fromDamageSelections.Count > 0 && !string.IsNullOrEmpty(endpointId) && endpointId != StringTable.fw()) {
        this.damageSourceId = endpointId;
      }
      this.HookTargetingEvents();
      this.maxSelections = 0;
      this.BuildDamageOptions();
      if (string.IsNullOrWhiteSpace(this.title)) {
        // The non-move title uses the movable total and adds a plural suffix unless the total is
        // 1.
        this.title = (IsDamageMove ? StringTable.fx() : string.Format(StringTable.fX(), selection.maxMovableDamageTotal, (selection.maxMovableDamageTotal == 1) ? StringTable.R() : StringTable.CS()));
      }
    }
    /// <summary>
    /// True when damage is moved from cards rather than only placed, judged by a non-empty
    /// fromDamageSelections.
    /// </summary>
    private bool IsDamageMove => this.damageSelection != null && this.damageSelection.fromDamageSelections.Count > 0;
    /// <summary>
    /// A move without a chosen source lists sources; every other case lists targets. Without a
    /// selection or evaluator the list is left empty.
    /// </summary>
    private void BuildDamageOptions() {
      this.options.Clear();
      if (this.damageSelection == null || this.damageEvaluator == null) {
        return;
      }
      if (this.IsDamageMove && this.damageSourceId == null) {
        this.BuildDamageSources();
        return;
      }
      this.BuildDamageTargets();
    }
    /// <summary>
    /// Lists distinct cards with damage to distribute from the current endpoint. Under FTUE the
    /// focused card, when it is among them, becomes the only choice. A single choice is selected
    /// silently, and the resulting target list replaces the source list. A submit entry appears
    /// only when the minimum constraints are already met.
    /// </summary>
    private void BuildDamageSources() {
      if (this.damageEvaluator == null) {
        return;
      }
      System.Collections.Generic.List<string> sourceIds = this.damageEvaluator.GetCardsWithDistributableDamage(this.GetDistributingEndpointId()).Distinct().ToList();
      var focusedId = this.GetFtueFocusedId();
      if (focusedId != null && sourceIds.Contains(focusedId)) {
        sourceIds = new List<string>() { focusedId };
      }
      if (sourceIds.Count == 1) {
        this.SelectDamageSource(sourceIds[0], false);
        return;
      }
      foreach (string sourceID in sourceIds) {
        this.options.Add(new SelectionOption {
          Label = StringTable.fY() + GetCardName(sourceID),
          EntityId = sourceID,
          OnSelect = () => {
            this.SelectDamageSource(sourceID, true);
          },
        });
      }
      if (this.damageEvaluator.AreMinimumConstraintsSatisfied()) {
        this.options.Add(new SelectionOption {
          Label = StringTable.Fa(),
          IsSubmit = true,
          OnSelect = this.ConfirmDamage,
        });
      }
    }
    /// <summary>
    /// Under FTUE secondary targeting the focused card replaces the chosen id when it holds
    /// distributable damage. The source is stored unarmed and arming is left to the first
    /// MoveDamageTo. The rebuild now lists targets because a source is set.
    /// </summary>
    private void SelectDamageSource(string sourceId, bool announce = true) {
      string focusedId = this.GetFtueFocusedId();
      if (focusedId != null && focusedId != sourceId && this.damageEvaluator != null && this.damageEvaluator.GetCardsWithDistributableDamage(null).Contains(focusedId)) {
        sourceId = focusedId;
      }
      this.pendingDamageAction = null;
      this.damageSourceId = sourceId;
      this.damageSourceArmed = false;
      this.BuildDamageOptions();
      this.index = 0;
      this.detailIndex = -1;
      this.detailLines = null;
      if (announce) {
        this.screens.Speech.A(StringTable.fY() + GetCardName(sourceId) + StringTable.fy(), true);
        if (this.options.Count > 0) {
          this.AnnounceOption(this.index, false);
        }
      }
    }
    /// <summary>
    /// Makes the source card the damage controller's distributing endpoint. If another endpoint is
    /// active, the card must carry a DistributeDamageFromCardOnClick override listener; it is
    /// clicked, and the endpoint is checked again afterwards. If it is already the endpoint, it is
    /// marked armed, and under FTUE secondary targeting a private drag method is also invoked with
    /// the card.
    /// </summary>
    private bool ArmDamageSource() {
      if (this.damageSourceId == null || this.matchManager == null || this.damageMenu == null) {
        return false;
      }
      Card3D sourceCard = this.matchManager.GetCard(this.damageSourceId, default(MatchLogic.BoardPos), -1, true, false);
      if (sourceCard == null) {
        return false;
      }
      if (this.GetDistributingEndpointId() != this.damageSourceId) {
        if (!(sourceCard.Interactions?.OverrideClickListener is DistributeDamageFromCardOnClick)) {
          FileLogger.LogWarning(StringTable.fZ() + this.damageSourceId + StringTable.fz());
          return false;
        }
        this.ClickCard(sourceCard);
        if (this.GetDistributingEndpointId() != this.damageSourceId) {
          FileLogger.LogWarning(StringTable.GA() + this.damageSourceId);
          return false;
        }
        this.damageSourceArmed = true;
        FileLogger.Log(string.Format(StringTable.Ga(), this.damageSourceId, this.GetDamageCards().Count));
        return true;
      } else {
        this.damageSourceArmed = true;
        if (FtueState.HasSecondaryTargeting(this.matchManager) && FTUEMatchManager.Instance != null) {
          try {
            if (damageDragMethod == null) {
              damageDragMethod = typeof(ReparentDamageMenu).GetMethod(StringTable.GB(), BindingFlags.Instance | BindingFlags.NonPublic);
            }
            damageDragMethod?.Invoke(this.damageMenu, new object[] {
              sourceCard,
              true,
            });
            FileLogger.Log(StringTable.Gb() + sourceCard.entityID);
          } catch (Exception e) {
            FileLogger.LogError(StringTable.GC() + e.Message);
          }
        }
        return true;
      }
    }
    /// <summary>
    /// Drops the source and any stored retry, then lists sources again and reads the title and
    /// first entry.
    /// </summary>
    private void BackToDamageSources() {
      this.pendingDamageAction = null;
      this.damageSourceId = null;
      this.BuildDamageOptions();
      this.index = 0;
      this.detailIndex = -1;
      this.detailLines = null;
      if (!string.IsNullOrWhiteSpace(this.title)) {
        this.screens.Speech.A(this.title, true);
      }
      if (this.options.Count > 0) {
        this.AnnounceOption(this.index, false);
      }
    }
    /// <summary>
    /// Lists valid receivers for the current source, or for no source when placing fresh damage. A
    /// back entry appears only when a source is set and some card still has distributable damage.
    /// Submit appears only when the evaluator says the minimums are met.
    /// </summary>
    private void BuildDamageTargets() {
      this.options.Clear();
      if (this.damageSelection == null || this.damageEvaluator == null) {
        return;
      }
      bool hasSource = this.damageSourceId != null;
      foreach (string receiverId in this.damageEvaluator.GetEntityIDsForValidDamageReceivers(this.damageSourceId).Distinct()) {
        this.options.Add(new SelectionOption {
          Label = (hasSource ? StringTable.GD() : StringTable.Gc()) + GetCardName(receiverId),
          EntityId = receiverId,
          OnSelect = () => {
            this.MoveDamageTo(receiverId);
          },
        });
      }
      if (hasSource) {
        if (this.damageEvaluator.GetCardsWithDistributableDamage(this.GetDistributingEndpointId()).Any()) {
          this.options.Add(new SelectionOption {
            Label = StringTable.eB(),
            OnSelect = this.BackToDamageSources,
          });
        }
      }
      if (this.damageEvaluator.AreMinimumConstraintsSatisfied()) {
        this.options.Add(new SelectionOption {
          Label = StringTable.Fa(),
          IsSubmit = true,
          OnSelect = this.ConfirmDamage,
        });
      }
    }
    /// <summary>
    /// Starts one damage move. It refuses while a move is in flight or repositioning is done, arms
    /// the source on first use, and picks the damage card to drag. When FTUE dims input and no card
    /// can be dragged yet, the move is stored in pendingDamageAction and retried from the drag
    /// postfixes or the targetability event. The result arrives later through the placement postfix
    /// and OnPlacementEvaluationEnded.
    /// </summary>
    private void MoveDamageTo(string targetId) {
      if (this.damageMenu == null || this.matchManager == null) {
        return;
      }
      if (this.damageDragPending) {
        return;
      }
      if (this.IsDoneRepositioning()) {
        this.screens.Speech.A(StringTable.Gd(), true);
        return;
      }
      if (this.IsDamageMove && this.damageSourceId != null && !this.damageSourceArmed && !this.ArmDamageSource()) {
        this.screens.Speech.A(StringTable.GE(), true);
        return;
      }
      ICardPlacementReceiver targetCard = this.matchManager.GetCard(targetId, default(MatchLogic.BoardPos), -1, true, false);
      if (targetCard == null) {
        this.screens.Speech.A(StringTable.Ge(), true);
        return;
      }
      // Input counts as dimmed while the drag-damage coach is active, or under FTUE secondary
      // targeting when the FTUE manager blocks inputs.
      bool ftueDimmed = FtueState.DragDamageCoachActive || (FtueState.HasSecondaryTargeting(this.matchManager) && FTUEMatchManager.Instance != null && FTUEMatchManager.Instance.blockInputs);
      var focused = this.GetDraggableDamageCard();
      if (focused == null) {
        if (ftueDimmed) {
          this.pendingDamageAction = () => {
            this.MoveDamageTo(targetId);
          };
          return;
        }
        this.screens.Speech.A(StringTable.GF(), true);
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (!targetingHandler.IsCardTargetable(focused)) {
        if (ftueDimmed) {
          this.pendingDamageAction = () => {
            this.MoveDamageTo(targetId);
          };
          return;
        }
        this.screens.Speech.A(StringTable.Gf(), true);
        return;
      }
      // The initiator is disarmed, given the receiver, used for targeting, and armed only after
      // targeting succeeds, so a failed target never leaves a placement armed.
      this.damageInitiator.DisarmPlacement();
      this.damageInitiator.SetReceiver(targetCard);
      bool success = false;
      try {
        success = targetingHandler.TryTargetCard(focused, this.damageInitiator, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GG() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.Gg(), focused.entityID, targetId, success));
      if (!success) {
        this.damageInitiator.DisarmPlacement();
        this.screens.Speech.A(StringTable.Gf(), true);
        return;
      }
      this.damageTargetId = targetId;
      this.damagePlaced = false;
      // Marks the move as in flight until OnPlacementEvaluationEnded clears it.
      this.damageDragPending = true;
      this.damageInitiator.ArmPlacement();
    }
    /// <summary>
    /// While the drag-damage coach is active, only the FTUE focused card may be dragged, and null
    /// is returned unless it is one of the damage cards; otherwise the first damage card is used.
    /// </summary>
    private Card3D GetDraggableDamageCard() {
      var damageCards = this.GetDamageCards();
      if (damageCards.Count == 0) {
        return null;
      }
      if (FtueState.DragDamageCoachActive && FTUEMatchManager.Instance != null) {
        Card3D focusedCard = FTUEMatchManager.Instance.focusedCard;
        if (focusedCard == null) {
          return null;
        }
        foreach (var damageCard in damageCards) {
          if ((object)damageCard == focusedCard) {
            return damageCard;
          }
        }
        return null;
      }
      return damageCards[0];
    }
    /// <summary>
    /// Returns a new list of the damage controller's non-null cards, empty when there is no
    /// controller or listing throws.
    /// </summary>
    private System.Collections.Generic.List<Card3D> GetDamageCards() {
      var damageController = (this.damageMenu != null) ? this.damageMenu.GetDamageController() : null;
      if (damageController == null) {
        return new List<Card3D>();
      }
      try {
        return damageController.GetDamageCards().Where(c => c != null).ToList();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GH() + e.Message);
        return new List<Card3D>();
      }
    }
    private string GetDistributingEndpointId() {
      try {
        return this.damageMenu?.GetDamageController()?.CurrentDistributingEndpoint?.EndpointID;
      } catch {
        return null;
      }
    }
    /// <summary>
    /// The spoken target comes from the receiver when it is a card with an id, otherwise from the
    /// id saved in MoveDamageTo. The list is rebuilt from the evaluator's new state, and reading
    /// restarts at the first option.
    /// </summary>
    private void OnDamagePlaced(ICardPlacementReceiver receiver) {
      this.pendingDamageAction = null;
      string targetId = this.damageTargetId;
      try {
        Card3D receiverCard = receiver as Card3D;
        if ((object)receiverCard != null && !string.IsNullOrEmpty(receiverCard.entityID)) {
          targetId = receiverCard.entityID;
        }
      } catch {}
      if (this.damageMenu == null || !this.IsHandlerOpen()) {
        return;
      }
      this.BuildDamageOptions();
      this.index = 0;
      this.detailIndex = -1;
      this.detailLines = null;
      this.screens.Speech.A(this.DescribeDamageOn(targetId), true);
      if (this.options.Count > 0) {
        this.AnnounceOption(this.index, false);
      }
    }
    /// <summary>
    /// Finds the final damage entry for the card; when one exists, the spoken amount is
    /// newDamageCounters times 10, e.g. 3 counters speak 30. Without an entry, or on an exception,
    /// only the card name is spoken with fixed text.
    /// </summary>
    private string DescribeDamageOn(string entityId) {
      string cardName = GetCardName(entityId);
      try {
        DamageSelection selection = this.damageSelection;
        DamageSelectionFinal foundFinal;
        if (selection == null) {
          foundFinal = null;
        } else {
          foundFinal = selection.finalDamageSelections.FirstOrDefault(o => o.entityID == entityId);
        }
        DamageSelectionFinal finalSelection = foundFinal;
        return (finalSelection == null) ? string.Concat(StringTable.Gh(), cardName, StringTable.GI()) : string.Format(StringTable.Gi(), cardName, finalSelection.newDamageCounters * 10);
      } catch {
        return StringTable.Gh() + cardName;
      }
    }
    /// <summary>
    /// Runs when the targeting handler ends a placement evaluation, and acts only while a damage
    /// move is in flight. A move already reported by the placement postfix needs nothing more.
    /// Otherwise placement is disarmed, and if the menu is open the options are rebuilt and a
    /// notice is spoken.
    /// </summary>
    private void OnPlacementEvaluationEnded() {
      if (!this.damageDragPending) {
        return;
      }
      this.damageDragPending = false;
      if (this.damagePlaced) {
        return;
      }
      try {
        this.damageInitiator.DisarmPlacement();
        if (!this.IsHandlerOpen()) {
          return;
        }
        this.BuildDamageOptions();
        this.index = 0;
        this.detailIndex = -1;
        this.detailLines = null;
        this.screens.Speech.A(StringTable.GJ(), true);
        if (this.options.Count > 0) {
          this.AnnounceOption(this.index, false);
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Gj() + e.Message);
      }
    }
    /// <summary>
    /// The stored action is cleared before it runs, so it can store a new retry of itself, and it
    /// runs only while the menu is open.
    /// </summary>
    private void RunPendingDamageAction() {
      Action action = this.pendingDamageAction;
      if (action == null) {
        return;
      }
      this.pendingDamageAction = null;
      try {
        if (this.IsHandlerOpen()) {
          action();
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GK() + e.Message);
      }
    }
    /// <summary>
    /// True when the menu's private repositioning flag holds the boxed value true; a missing field
    /// or an exception gives false.
    /// </summary>
    private bool IsDoneRepositioning() {
      try {
        return this.damageMenu != null && doneRepositioningField?.GetValue(this.damageMenu) is true;
      } catch {}
      return false;
    }
    /// <summary>
    /// Subscribes to the targeting handler of the current manager; damage moves rely on both
    /// events, so BeginDamage calls this before building options.
    /// </summary>
    private void HookTargetingEvents() {
      if (this.targetingHooked || this.matchManager == null) {
        return;
      }
      try {
        this.matchManager.TargetingHandler.OnPlacementEvaluationEnded += this.OnPlacementEvaluationEnded;
        this.matchManager.TargetingHandler.OnTargetabilityEvaluated += this.OnTargetabilityEvaluated;
        this.targetingHooked = true;
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Gk() + e.Message);
      }
    }
    /// <summary>
    /// The flag is cleared even when unsubscribing throws, so a later hook is not skipped.
    /// </summary>
    private void UnhookTargetingEvents() {
      if (!this.targetingHooked) {
        return;
      }
      try {
        if (this.matchManager != null) {
          this.matchManager.TargetingHandler.OnPlacementEvaluationEnded -= this.OnPlacementEvaluationEnded;
          this.matchManager.TargetingHandler.OnTargetabilityEvaluated -= this.OnTargetabilityEvaluated;
        }
      } catch {
        ;
      }
      this.targetingHooked = false;
    }
    /// <summary>
    /// Runs a stored damage move only when the evaluated context is the current damage menu itself,
    /// compared by reference.
    /// </summary>
    private void OnTargetabilityEvaluated(TPCI.Rainier.Match.Targeting.ITargetCardPlacementContext context) {
      if (this.pendingDamageAction == null || this.damageMenu == null) {
        return;
      }
      if ((object)context != this.damageMenu) {
        return;
      }
      this.RunPendingDamageAction();
    }
    /// <summary>
    /// Drops the stored move, clears any target and disarms placement, then rebuilds the list if
    /// the menu is still open.
    /// </summary>
    private void CancelPendingDamage() {
      this.pendingDamageAction = null;
      this.damageDragPending = false;
      try {
        this.matchManager?.TargetingHandler.ClearTarget(false, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GL() + e.Message);
      }
      this.damageInitiator.DisarmPlacement();
      if (this.IsHandlerOpen()) {
        this.BuildDamageOptions();
      }
    }
    /// <summary>
    /// Returns the focused card's id only under FTUE secondary targeting with a focused card,
    /// otherwise null.
    /// </summary>
    private string GetFtueFocusedId() {
      if (!FtueState.HasSecondaryTargeting(this.matchManager)) {
        return null;
      }
      var ftue = FTUEMatchManager.Instance;
      var focusedCard = (ftue != null) ? ftue.focusedCard : null;
      if (!(focusedCard != null)) {
        return null;
      }
      return focusedCard.entityID;
    }
    /// <summary>
    /// Refuses while a move is in flight, after repositioning is done, or when the evaluator says
    /// the minimums are unmet, speaking the reason each time. Otherwise it marks submitted and
    /// invokes the private finish method by name with no arguments.
    /// </summary>
    private void ConfirmDamage() {
      if (this.damageMenu == null) {
        return;
      }
      if (this.damageDragPending) {
        this.screens.Speech.A(StringTable.Gl(), true);
        return;
      }
      if (this.IsDoneRepositioning()) {
        this.screens.Speech.A(StringTable.Gd(), true);
        return;
      }
      if (this.damageEvaluator != null && !this.damageEvaluator.AreMinimumConstraintsSatisfied()) {
        this.screens.Speech.A(StringTable.GM(), true);
        return;
      }
      this.submitted = true;
      try {
        MethodInfo method = typeof(ReparentDamageMenu).GetMethod(StringTable.fV(), BindingFlags.Instance | BindingFlags.NonPublic);
        if (method != null) {
          method.Invoke(this.damageMenu, null);
        } else {
          FileLogger.LogError(StringTable.Gm());
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GN() + e.Message);
      }
    }
    /// <summary>
    /// Looks up the scene's manager on every call; the value returned on failure is compared
    /// against elsewhere to detect unknown names.
    /// </summary>
    private static string GetCardName(string entityId) {
      var manager = MatchManager.GetInstanceFromScene();
      string cardName = null;
      if (manager != null && manager.TryGetCardNameFromEntityID(entityId, ref cardName, true)) {
        return cardName;
      }
      return StringTable.E();
    }
    /// <summary>
    /// Skips empty keys and the one key equal to StringTable.Gn(), and labels each entry with its
    /// cached localized text or the raw key. capturedIndex is the position in the overlay's own
    /// list, so skipped keys do not shift what SelectOption receives.
    /// </summary>
    private void BuildTextOptions(TextSelectionOverlay overlay) {
      var optionTexts = overlay.GetOptions();
      if (optionTexts == null) {
        return;
      }
      for (int optionIndex = 0; optionIndex < optionTexts.Count; optionIndex++) {
        var optionKey = optionTexts[optionIndex];
        if (string.IsNullOrEmpty(optionKey) || optionKey == StringTable.Gn()) {
          continue;
        }
        int capturedIndex = optionIndex;
        string displayText = LocalizationCache.GetCachedString(optionKey) ?? optionKey;
        this.options.Add(new SelectionOption {
          Label = displayText,
          OnSelect = () => {
            this.submitted = true;
            overlay.SelectOption(capturedIndex);
          },
        });
      }
    }
    /// <summary>
    /// Silent while a resume is in progress, because OnSelectionRequest speaks through its own path
    /// then.
    /// </summary>
    public void Activate() {
      if (this.isResuming) {
        return;
      }
      this.AnnounceAll();
    }
    /// <summary>
    /// A menu that closed while another screen was active is removed on regaining focus instead of
    /// being announced.
    /// </summary>
    public void Focus() {
      if (!this.IsHandlerOpen()) {
        this.Close();
        return;
      }
      this.AnnounceAll();
    }
    public void Enter() {}
    public void Exit() {
      this.AnnounceAll();
    }
    public string GetDescription() {
      return string.Format(StringTable.GO(), this.title, this.index, this.IsHandlerOpen());
    }
    /// <summary>
    /// Resets the detail position and parent label, then reads the title and the current entry
    /// without interrupting.
    /// </summary>
    private void AnnounceAll() {
      this.detailIndex = -1;
      this.detailLines = null;
      this.lastParentLabel = null;
      if (!string.IsNullOrWhiteSpace(this.title)) {
        this.screens.Speech.A(this.title, true);
      }
      if (this.options.Count > 0) {
        this.AnnounceOption(this.index, false);
      }
    }
    /// <summary>
    /// Prefixes the parent label only when it differs from the last one spoken, then records it; an
    /// out-of-range position is ignored.
    /// </summary>
    private void AnnounceOption(int position, bool interrupt) {
      if (position < 0 || position >= this.options.Count) {
        return;
      }
      SelectionOption option = this.options[position];
      string description = this.DescribeOption(position);
      if (!string.IsNullOrEmpty(option.ParentLabel) && option.ParentLabel != this.lastParentLabel) {
        this.screens.Speech.A(option.ParentLabel + StringTable.m() + description, interrupt);
      } else {
        this.screens.Speech.A(description, interrupt);
      }
      this.lastParentLabel = option.ParentLabel;
    }
    /// <summary>
    /// Grouped entries show remaining and selected copies. For example, three ids with one selected
    /// give 2 remaining plus a note of 1 selected. Other entries carry a selected marker. Positions
    /// are spoken 1-based out of the list count.
    /// </summary>
    private string DescribeOption(int position) {
      SelectionOption option = this.options[position];
      if (option.ChildIds != null) {
        int selectedCopies = option.ChildIds.Count(this.IsEntitySelected);
        int remainingCopies = option.ChildIds.Count - selectedCopies;
        string summary = string.Format(StringTable.Go(), option.Label, remainingCopies);
        if (selectedCopies > 0) {
          summary += string.Format(StringTable.GP(), selectedCopies);
        }
        return string.Format(StringTable.Gp(), summary, position + 1, this.options.Count);
      }
      else {
        string marker = this.IsOptionSelected(option) ? StringTable.BM() : StringTable.R();
        return string.Format(StringTable.GQ(), new object[] {option.Label,
         marker, position + 1, this.options.Count,
        });
      }
    }
    /// <summary>
    /// Checks prize cards first, then the entity selection, the board group, and finally the
    /// promotion group; submit entries and entries without an id are never marked.
    /// </summary>
    private bool IsOptionSelected(SelectionOption option) {
      if (option.IsSubmit) {
        return false;
      }
      if (this.prizeMenu != null && option.Card != null) {
        return GetSelectedPrizeCards(this.prizeMenu).Contains(option.Card);
      }
      string entityId = option.EntityId;
      if (entityId == null) {
        return false;
      }
      if (this.entitySelection != null) {
        return this.entitySelection.selectionGroups.Any(group => group.selectedOptions.Any(selected => selected.entityID == entityId));
      }
      if (this.boardGroup != null) {
        return this.boardGroup.selectedOptions.Any(selected => selected.entityID == entityId);
      }
      return this.promotionGroup != null && this.promotionGroup.selectedOptions.Any(selected => selected.entityID == entityId);
    }
    /// <summary>
    /// Sums selected options across all entity groups; without an entity selection it falls back to
    /// the first group's count, or 0.
    /// </summary>
    private int CountSelected() {
      if (this.entitySelection == null) {
        return (this.firstGroup == null) ? 0 : this.firstGroup.selectedOptions.Count;
      }
      return this.entitySelection.selectionGroups.Sum(g => g.selectedOptions.Count);
    }
    /// <summary>
    /// Does at most one thing per call, in priority order. A closed menu closes this screen.
    /// Nothing happens while the app is unfocused or after submitting. Running drags, pending
    /// attachments, Backspace or Escape cancelling a stored damage move, deferred picks, and FTUE
    /// source auto-picks come next. Keys are read only when none of these applied, so multi-step
    /// work cannot be interrupted by navigation.
    /// </summary>
    public void Reset() {
      if (!this.IsHandlerOpen()) {
        this.Close();
        return;
      }
      if (!UnityEngine.Application.isFocused || this.submitted) {
        return;
      }
      if (this.distributionDragActive) {
        this.UpdateDistributionDrag();
        return;
      }
      if (!string.IsNullOrEmpty(this.pendingEntityId)) {
        this.RetryPendingAttachment();
        return;
      }
      if (this.damageMenu != null && this.pendingDamageAction != null) {
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape)) {
          this.CancelPendingDamage();
          return;
        }
      }
      // Cleared before running so the action can defer itself again when its card is still not
      // ready.
      if (this.deferredAction != null) {
        Action action = this.deferredAction;
        this.deferredAction = null;
        action();
        return;
      }
      // Under FTUE, a focused card with distributable damage is chosen as the source without a key
      // press.
      if (this.damageMenu != null && this.IsDamageMove && this.damageSourceId == null) {
        string focusedId = this.GetFtueFocusedId();
        if (focusedId != null && this.damageEvaluator != null && this.damageEvaluator.GetCardsWithDistributableDamage(null).Contains(focusedId)) {
          this.SelectDamageSource(focusedId, true);
          return;
        }
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab)) {
        this.JumpToSubmit();
        return;
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow)) {
        this.Move(1);
        return;
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow)) {
        this.Move(-1);
        return;
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow)) {
        this.ReadDetail(1);
        return;
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow)) {
        this.ReadDetail(-1);
        return;
      }
      if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter)) {
        this.ActivateCurrent();
        return;
      }
      // KeyCode Alpha1 to Alpha9 and Keypad1 to Keypad9 are consecutive, so digit 1 maps to the
      // first entry; entries past the ninth are reachable only with the arrows or Tab.
      for (int digit = 1; digit <= 9; digit++) {
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Alpha1 + (digit - 1)) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Keypad1 + (digit - 1))) {
          this.JumpTo(digit - 1);
          return;
        }
      }
    }
    /// <summary>
    /// Prize menus report open through IsAwaitingSelection and other battle menus through isOpen;
    /// any other handler, or none, counts as closed.
    /// </summary>
    private bool IsHandlerOpen() {
      PrizeCardSelectionMenu prizeCardSelectionMenu = this.currentHandler as PrizeCardSelectionMenu;
      if (prizeCardSelectionMenu != null) {
        return prizeCardSelectionMenu.IsAwaitingSelection;
      }
      BattleMenu battleMenu = this.currentHandler as BattleMenu;
      return battleMenu != null && battleMenu.isOpen;
    }
    /// <summary>
    /// Clamps without wrapping, so Right on the last entry is silent and leaves the detail position
    /// alone.
    /// </summary>
    private void Move(int step) {
      if (this.options.Count == 0) {
        return;
      }
      int newIndex = UnityEngine.Mathf.Clamp(this.index + step, 0, this.options.Count - 1);
      if (newIndex == this.index) {
        return;
      }
      this.index = newIndex;
      this.detailIndex = -1;
      this.detailLines = null;
      this.AnnounceOption(this.index, true);
    }
    private void JumpTo(int position) {
      if (position < 0 || position >= this.options.Count) {
        return;
      }
      this.index = position;
      this.detailIndex = -1;
      this.detailLines = null;
      this.AnnounceOption(this.index, true);
    }
    /// <summary>
    /// Jumps to the first entry marked IsSubmit; lists without one ignore Tab.
    /// </summary>
    private void JumpToSubmit() {
      int submitIndex = this.options.FindIndex(o => o.IsSubmit);
      if (submitIndex >= 0) {
        this.JumpTo(submitIndex);
      }
    }
    /// <summary>
    /// Down steps forward through the card's detail lines and speaks a fixed end notice past the
    /// last one. Up steps back, and reaching -1 speaks the option summary again. Without detail
    /// lines, both keys repeat the summary.
    /// </summary>
    private void ReadDetail(int step) {
      if (this.options.Count == 0) {
        return;
      }
      this.LoadDetailLines();
      if (this.detailLines == null || this.detailLines.Count == 0) {
        this.screens.Speech.A(this.DescribeOption(this.index), true);
        return;
      }
      if (step > 0) {
        if (this.detailIndex < this.detailLines.Count - 1) {
          this.detailIndex++;
          this.screens.Speech.A(this.detailLines[this.detailIndex], true);
          return;
        }
        this.screens.Speech.A(StringTable.Gq(), true);
        return;
      }
      else {
        if (this.detailIndex >= 0) {
          this.detailIndex--;
          this.screens.Speech.A((this.detailIndex < 0) ? this.DescribeOption(this.index) : this.detailLines[this.detailIndex], true);
          return;
        }
        this.screens.Speech.A(this.DescribeOption(this.index), true);
        return;
      }
    }
    /// <summary>
    /// Loads lines once per option; Move, JumpTo and AnnounceAll null them so the next read loads
    /// the new option's card.
    /// </summary>
    private void LoadDetailLines() {
      if (this.detailLines != null) {
        return;
      }
      Card3D card = this.FindCardById(this.options[this.index].EntityId);
      this.detailLines = ((card != null) ? CardDisplayHelpers.GetCardDetailLines(card) : new System.Collections.Generic.List<string>());
      this.detailIndex = -1;
    }
    /// <summary>
    /// Searches selection owners first, then the manager's active cards, then the board slots in
    /// SearchSlots order, returning the first id match; an exception is logged and gives null.
    /// </summary>
    private Card3D FindCardById(string entityId) {
      if (string.IsNullOrEmpty(entityId)) {
        return null;
      }
      try {
        foreach (SelectionCardOwner selectionCardOwner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None)) {
          if (!(selectionCardOwner == null)) {
            foreach (Card3D ownedCard in ((BaseCardOwner)selectionCardOwner).GetOwnedCards()) {
              if (ownedCard != null && ownedCard.entityID == entityId) {
                return ownedCard;
              }
            }
          }
        }
        if (this.matchManager != null) {
          foreach (Card3D activeCard in CardDisplayHelpers.GetActiveCards(this.matchManager)) {
            if (activeCard != null && activeCard.entityID == entityId) {
              return activeCard;
            }
          }
          foreach (CardDisplayHelpers.SlotKind slot in SearchSlots) {
            foreach (Card3D slotCard in CardDisplayHelpers.GetCardsInSlot(this.matchManager, slot)) {
              if (slotCard != null && slotCard.entityID == entityId) {
                return slotCard;
              }
            }
          }
        }
      } catch (Exception e) {
        FileLogger.LogWarning(StringTable.GR() + e.Message);
      }
      return null;
    }
    /// <summary>
    /// Runs the current entry's action; an exception is logged, and the list stays on screen.
    /// </summary>
    private void ActivateCurrent() {
      if (this.index < 0 || this.index >= this.options.Count) {
        return;
      }
      try {
        this.options[this.index].OnSelect();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Gr() + e.Message);
      }
    }
    /// <summary>
    /// Releases targeting, both initiators and the event subscriptions, clears the list, and
    /// removes this screen. Other per-request fields stay until the next BuildOptions resets them.
    /// </summary>
    private void Close() {
      if (!this.isOpen) {
        return;
      }
      this.isOpen = false;
      this.currentHandler = null;
      this.deferredAction = null;
      try {
        this.matchManager?.TargetingHandler.ClearTarget(false, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.GS() + e.Message);
      }
      this.damageInitiator.DisarmPlacement();
      this.distributionInitiator.DisarmPlacement();
      this.UnhookTargetingEvents();
      this.pendingDamageAction = null;
      this.damagePlaced = false;
      this.damageDragPending = false;
      if (this.distributionDragActive) {
        this.distributionDragActive = false;
        this.distributionReceiver = null;
        this.distributionCard = null;
      }
      this.options.Clear();
      this.screens.Remove(this);
    }
    /// <summary>
    /// Matches the option whose EntityId equals the pending attachment id, used to find the label
    /// spoken once the retry succeeds.
    /// </summary>
    private bool IsPendingOption(SelectionOption option) {
      return option.EntityId == this.pendingEntityId;
    }
    private void ShowDistributionSources() {
      this.BuildDistributionSources(true);
    }
  }
}
