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
    private sealed class SelectionOption {
      public string EntityId;
      public TPCI.Rainier.Match.Cards.Card3D Card;
      public bool IsSubmit;

      public string ParentLabel;

      public List<string> ChildIds;

      public string Label = StringTable.R();

      public Action OnSelect = () => {};
    }

    private static SelectionController instance;

    private readonly System.Collections.Generic.List<SelectionOption> options = new List<SelectionOption>();

    private readonly ScreenManager screens;

    private bool isOpen;

    private bool isResuming;

    private bool submitted;

    private string title = StringTable.R();

    private int index;

    private int detailIndex = -1;

    private int selectedCount;

    private int maxSelections;

    private int entityMin;

    private int entityMax;

    private int pendingAttempts;

    private int prizeMin;

    private int prizeMax;

    private bool damageSourceArmed;

    private bool damagePlaced;

    private bool damageDragPending;

    private bool targetingHooked;

    private bool distributionDragActive;

    private int distributionFrames;

    private bool isAttachedMenu;

    private string pendingEntityId = StringTable.R();

    /// <summary>
    /// Parent entity id of a board-attached option still waiting to be targeted; empty when nothing
    /// is pending.
    /// </summary>
    private string pendingParentId = StringTable.R();

    private string damageTargetId = StringTable.R();

    private readonly AutoPlacementTargetInitiator damageInitiator = new AutoPlacementTargetInitiator();

    private readonly AutoPlacementTargetInitiator distributionInitiator = new AutoPlacementTargetInitiator();

    private ISelectionRequestHandler currentHandler;

    private string lastParentLabel;

    private List<string> detailLines;

    private MatchLogic.SelectionGroup firstGroup;

    private EntitySelection entitySelection;

    private EntitySelectionOverlay entityOverlay;

    private BoardAttachedCardSelectionMenu boardAttachedMenu;

    private Action deferredAction;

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

    private static FieldInfo prizeControllerField;

    private static FieldInfo prizeCardsField;

    private static readonly List<Card3D> EmptyCards = new List<Card3D>();

    private static MethodInfo ftuePermitMethod;

    private static readonly FieldInfo damageEvaluatorField = AccessTools.Field(typeof(ReparentDamageMenu), StringTable.Gs());

    private static readonly FieldInfo doneRepositioningField = AccessTools.Field(typeof(ReparentDamageMenu), StringTable.GT());

    private static MethodInfo damageDragMethod;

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

    public SelectionController(ScreenManager screens) {
      this.screens = screens;
      instance = this;
    }

    public static void ApplyPatches(Harmony harmony, ScreenManager screens) {
      new SelectionController(screens);
      MethodInfo runSelection = AccessTools.Method(typeof(SelectionOverlayOpener), StringTable.eq());
      if (runSelection == null) {
        FileLogger.LogError(StringTable.eR());
        return;
      }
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
    /// Reacts only to the damage menu this controller opened; damagePlaced is set before
    /// OnDamagePlaced runs so the later evaluation-ended event does not count the drop as failed.
    /// </summary>
    private static void ReactToSuccessfulPlacement_Postfix(ReparentDamageMenu __instance, Card3D placedDamage, ICardPlacementReceiver receiver) {
      SelectionController h = instance;
      if (h == null || __instance != h.damageMenu) {
        return;
      }
      h.damagePlaced = true;
      h.damageDragPending = false;
      try {
        h.OnDamagePlaced(receiver);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.ey() + e.Message);
      }
    }

    private static void DragDamageBlockCards_Postfix() {
      SelectionController h = instance;
      if (h == null || h.damageMenu == null) {
        return;
      }
      h.RunPendingDamageAction();
    }

    private static void FocusBlockDrag_Postfix(Card3D __instance, bool state) {
      SelectionController h = instance;
      // Only the end of a focus (state false) on one of the menu's own damage cards starts a
      // pending move.
      if (h == null || state || h.damageMenu == null || h.pendingDamageAction == null) {
        return;
      }
      try {
        if (!h.GetDamageCards().Contains(__instance)) {
          return;
        }
      } catch {
        return;
      }
      h.RunPendingDamageAction();
    }

    /// <summary>
    /// Once the confirm controls for the menu change, the option list is rebuilt from the start and
    /// read out.
    /// </summary>
    private static void UnlimitedConfirm_Postfix(ReparentDamageMenu __instance) {
      SelectionController h = instance;
      if (h == null || __instance != h.damageMenu) {
        return;
      }
      try {
        if (!h.IsHandlerOpen()) {
          return;
        }
        h.submitted = false;
        h.BuildDamageOptions();
        h.index = 0;
        h.detailIndex = -1;
        h.detailLines = null;
        h.screens.Speech.A(StringTable.eZ(), true);
        if (h.options.Count > 0) {
          h.AnnounceOption(h.index, false);
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.ez() + e.Message);
      }
    }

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
    /// Distribution menus go to MatchAccessibility and are not listed here.
    /// </summary>
    private void OnSelectionRequest(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      AttachmentDistributionSelectionMenu distribution = handler as AttachmentDistributionSelectionMenu;
      if (distribution != null) {
        string prompt = StringTable.R();
        try {
          prompt = ((BattleMenu)distribution).DynamicStringProvider.UpdateSelectionLocStrings(selection.variableSelection.GetLocId(), selection.variableSelection.locParams) ?? StringTable.R();
        } catch {}
        MatchAccessibility.OnDistributionMenuOpened(distribution, prompt);
        return;
      }
      this.BuildOptions(selection, handler);
      // An entity overlay whose groups all lack valid options still needs an answer, so a lone
      // submit entry is offered.
      if (this.options.Count == 0 && HasNoEntityOptions(selection, handler)) {
        string prompt = this.GetSubmitOnlyPrompt();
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
        string text = string.IsNullOrWhiteSpace(this.title) ? StringTable.FB() : this.title;
        this.screens.Speech.A(text + StringTable.Fb(), false);
        return;
      }
      // If a dialogue reader is active this controller resumes in its place; isResuming makes
      // Activate skip speaking so the menu is not read twice.
      if (!this.isOpen) {
        this.isOpen = true;
        if (this.screens.Active is DialogueReader) {
          this.isResuming = true;
          try {
            this.screens.Resume(this);
          } finally {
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
    /// Every per-request field is reset first so nothing from the previous selection leaks into the
    /// new one; the handler type then picks which builder runs.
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
      // Unhook before the damage menu is cleared, while matchManager still points at the handler
      // it hooked.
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
      this.matchManager = MatchManager.GetInstanceFromScene();
      this.title = StringTable.R();
      BattleMenu battleMenu = handler as BattleMenu;
      if (battleMenu != null) {
        try {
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
      this.LogSelection(selection, handler);
    }
    private void LogSelection(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      try {
        MatchLogic.VariableSelection variableSelection = selection.variableSelection;
        string text = StringTable.FC();
        string text2 = StringTable.R();
        MatchLogic.EntitySelection entitySelection = variableSelection as MatchLogic.EntitySelection;
        if (entitySelection != null && entitySelection.selectionGroups != null) {
          // Diagnostic only; failures are logged and never affect the menu.
          text = StringTable.Fc() + string.Join(StringTable.d(), entitySelection.selectionGroups.Select(g => string.Format(StringTable.pF(), g?.validOptions?.Count ?? -1, g?.maxAmount, g?.minAmount))) + StringTable.FD();
          IEnumerable<string> enumerable = entitySelection.selectionGroups
            .Where(s => s != null)
            .SelectMany(s => s.validOptions)
            .Select(o => GetCardName(o.cardAddress.entityID) + StringTable.pf() + (string.IsNullOrEmpty(o.parentEntityID) ? StringTable.KQ() : GetCardName(o.parentEntityID)));
          text2 = string.Format(StringTable.Fd(), entitySelection.totalMinAmount, entitySelection.totalMaxAmount, string.Join(StringTable.d(), enumerable));
        } else {
          ReparentSelection reparentSelection = variableSelection as ReparentSelection;
          if (reparentSelection != null) {
            text = string.Format(StringTable.FE(), new object[] {
            reparentSelection.reparentOptions?.Count ?? -1,
            reparentSelection.minReparentedOptions,
            reparentSelection.maxReparentedOptions,
            reparentSelection.unlimitedReparent,
            });
          } else {
            DamageSelection damageSelection = variableSelection as DamageSelection;
            if (damageSelection != null) {
              text = string.Format(StringTable.Fe(), new object[] {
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
                List<MatchLogic.ActionOption> list = actionSelection.options ?? new System.Collections.Generic.List<MatchLogic.ActionOption>();
                text = string.Format(StringTable.FF(), list.Count, actionSelection.energyFillDisplayMode, string.Join(StringTable.d(), list.Select(o => o.actionSourceID + StringTable.pf() + GetCardName(o.parentEntityID) + (o.isSelectable ? StringTable.R() : StringTable.pG()))));
              }
            }
          }
        }
        string format = StringTable.Ff();
        object[] args = new object[7];
        args[0] = handler?.GetType().Name ?? StringTable.cg();
        args[1] = variableSelection?.selectionMethod;
        args[2] = variableSelection?.GetType().Name;
        args[3] = text;
        args[4] = text2;
        args[5] = this.options.Count;
        args[6] = this.title;
        FileLogger.Log(string.Format(format, args));
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FG() + e.Message);
      }
    }
    private static bool HasNoEntityOptions(MatchLogic.PlayerSelection selection, ISelectionRequestHandler handler) {
      if (!(handler is EntitySelectionOverlay)) {
        return false;
      }
      MatchLogic.EntitySelection entitySelection = selection.variableSelection as MatchLogic.EntitySelection;
      return entitySelection != null && entitySelection.selectionGroups != null && entitySelection.selectionGroups.All(selectionGroup => selectionGroup?.validOptions == null || selectionGroup.validOptions.Count == 0);
    }
    private string GetSubmitOnlyPrompt() {
      string text = LocalizationCache.GetCachedString(StringTable.Fg());
      if (!string.IsNullOrWhiteSpace(text)) {
        return text;
      }
      return StringTable.FH();
    }
    private void SubmitEmptySelection(ISelectionRequestHandler handler) {
      this.submitted = true;
      try {
        (handler as EntitySelectionOverlay)?.SubmitClicked();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Fh() + e.Message);
      }
    }
    private void BuildPrizeOptions(PrizeCardSelectionMenu menu) {
      MatchLogic.SelectionGroup onlyGroup = menu.OnlyGroup;
      if (onlyGroup == null) {
        return;
      }
      this.prizeMenu = menu;
      PrizeController prizeController = GetPrizeController(menu);
      ReadOnlyCollection<EntityOption> validOptions = onlyGroup.validOptions;
      int count = validOptions.Count;
      // maxAmount below 1 counts as 1; a minAmount of -1 means the minimum equals the maximum.
      this.prizeMax = ((onlyGroup.maxAmount >= 1) ? onlyGroup.maxAmount : 1);
      this.prizeMin = ((onlyGroup.minAmount != -1) ? onlyGroup.minAmount : this.prizeMax);
      this.maxSelections = this.prizeMax;
      for (int num = 0; num < count; num++) {
        int prizeIndex = num;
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
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = ((this.prizeMax > 1) ? string.Format(StringTable.FJ(), this.prizeMax) : StringTable.Fi());
      }
    }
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
      // The count before and after the click shows whether the card was added, removed or left
      // alone.
      int count = GetSelectedPrizeCards(menu).Count;
      IOverrideCardClickListener ov = (card.Interactions == null) ? null : card.Interactions.OverrideClickListener;
      int num;
      if (ov != null) {
        try {
          ((ICardClickListener)ov).OnCardClicked(card, false);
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
      num = GetSelectedPrizeCards(menu).Count;
      this.selectedCount = num;
      if (num > count) {
        // When exactly N prizes are required, reaching N submits at once.
        if (this.prizeMin == this.prizeMax && num >= this.prizeMax) {
          this.submitted = true;
          menu.SubmitSelection();
          return;
        }
        this.screens.Speech.A(string.Format(StringTable.Fl(), num, this.prizeMax) + ((num >= this.prizeMax) ? StringTable.R() : string.Format(StringTable.FM(), this.prizeMax - num)), true);
        return;
      } else {
        if (num < count) {
          this.screens.Speech.A(string.Format(StringTable.Fm(), num), true);
          return;
        }
        this.screens.Speech.A((num >= this.prizeMax) ? StringTable.FN() : StringTable.Fj(), true);
        return;
      }
    }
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
    private static List<Card3D> GetSelectedPrizeCards(PrizeCardSelectionMenu menu) {
      try {
        if (prizeCardsField == null) {
          prizeCardsField = typeof(PrizeCardSelectionMenu).GetField(StringTable.FP(), BindingFlags.Instance | BindingFlags.NonPublic);
        }
        // A missing or unreadable field gives the shared empty list; callers must not change it.
        return (prizeCardsField?.GetValue(menu) as System.Collections.Generic.List<Card3D>) ?? EmptyCards;
      } catch {
        return EmptyCards;
      }
    }
    private void BuildEntityOptions(EntitySelectionOverlay overlay, MatchLogic.EntitySelection selection) {
      if (selection.selectionGroups.Count == 0) {
        return;
      }
      this.entityOverlay = overlay;
      this.entitySelection = selection;
      this.firstGroup = selection.selectionGroups[0];
      this.boardAttachedMenu = overlay as BoardAttachedCardSelectionMenu;
      this.isAttachedMenu = this.boardAttachedMenu != null || overlay is AttachedCardSelectionMenu;
      // A negative minimum means 0; a maximum below 1 means 1.
      this.entityMin = ((selection.totalMinAmount < 0) ? 0 : selection.totalMinAmount);
      this.entityMax = ((selection.totalMaxAmount >= 1) ? selection.totalMaxAmount : 1);
      this.maxSelections = this.entityMax;
      // Plain attached menus group options by card name and parent, so copies on one parent are
      // one entry holding all their ids.
      if (this.isAttachedMenu && this.boardAttachedMenu == null) {
        System.Collections.Generic.Dictionary<(string, string), List<string>> dictionary = new Dictionary<(string, string), List<string>>();
        System.Collections.Generic.List<(string, string)> list = new List<(string, string)>();
        foreach (MatchLogic.SelectionGroup selectionGroup in selection.selectionGroups) {
          if (selectionGroup != null) {
            foreach (EntityOption entityOption in selectionGroup.validOptions) {
              string entityID = entityOption.cardAddress.entityID;
              string text = entityOption.parentEntityID ?? StringTable.R();
              string cardName = GetCardName(entityID);
              var key = (cardName, text);
              List<string> list2;
              if (!dictionary.TryGetValue(key, out list2)) {
                list2 = new List<string>();
                dictionary[key] = list2;
                list.Add(key);
              }
              list2.Add(entityID);
            }
          }
        }
        // Stable ordinal sort by parent id keeps each parent's cards together and the parent label
        // spoken once.
        foreach (var key in list.OrderBy(k => k.Item2, StringComparer.Ordinal)) {
          string value = key.Item1;
          string parent = key.Item2;
          string parentName = (!string.IsNullOrEmpty(parent)) ? GetParentName(parent) : null;
          var entities = dictionary[key];
          this.options.Add(new SelectionOption {
            Label = value,
            ParentLabel = parentName,
            EntityId = entities[0],
            ChildIds = entities,
            OnSelect = () => {
              this.SelectEntityGroup(value, parent, entities);
            },
          });
        }
      } else if (this.isAttachedMenu) {
        var list3 = new List<(string, SelectionOption)>();
        foreach (MatchLogic.SelectionGroup selectionGroup2 in selection.selectionGroups) {
          if (selectionGroup2 != null) {
            foreach (EntityOption entityOption2 in selectionGroup2.validOptions) {
              MatchLogic.CardAddress address = entityOption2.cardAddress;
              string text2 = entityOption2.parentEntityID;
              string cardName2 = GetCardName(address.entityID);
              string parentName2 = (!string.IsNullOrEmpty(text2)) ? GetParentName(text2) : null;
              list3.Add(((text2 ?? StringTable.R()), new SelectionOption {
                Label = cardName2,
                ParentLabel = parentName2,
                EntityId = address.entityID,
                OnSelect = () => {
                  this.SelectAttachedEntity(address, cardName2, text2);
                },
              }));
            }
          }
        }
        list3 = list3.OrderBy(k => k.Item1, StringComparer.Ordinal).ToList();
        foreach (var entry in list3) {
          this.options.Add(entry.Item2);
        }
      } else {
        System.Collections.Generic.Dictionary<string, List<string>> dictionary2 = new System.Collections.Generic.Dictionary<System.String, List<System.String>>();
        System.Collections.Generic.List<string> list4 = new List<System.String>();
        foreach (MatchLogic.SelectionGroup selectionGroup3 in selection.selectionGroups) {
          if (selectionGroup3 != null) {
            foreach (EntityOption entityOption3 in selectionGroup3.validOptions) {
              string entityID2 = entityOption3.cardAddress.entityID;
              string key2 = GetCardName(entityID2);
              List<string> list5;
              if (!dictionary2.TryGetValue(key2, out list5)) {
                list5 = new List<string>();
                dictionary2[key2] = list5;
                list4.Add(key2);
              }
              list5.Add(entityID2);
            }
          }
        }
        // Grouped by name in first-seen order; choosing an entry targets any unselected copy.
        foreach (string text3 in list4) {
          string cardName3 = text3;
          this.options.Add(new SelectionOption {
            Label = text3,
            EntityId = dictionary2[text3][0],
            ChildIds = dictionary2[text3],
            OnSelect = () => {
              this.SelectEntityByName(cardName3);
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
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = ((this.entityMax > 1) ? ((this.entityMin == this.entityMax) ? string.Format(StringTable.Fq(), this.entityMax) : string.Format(StringTable.FQ(), this.entityMax)) : StringTable.Fp());
      }
    }
    private static string GetParentName(string entityId) {
      string text = GetCardName(entityId);
      if (!string.IsNullOrEmpty(text) && !(text == StringTable.E())) {
        return text;
      }
      return null;
    }
    private void SelectAttachedEntity(MatchLogic.CardAddress address, string label, string parentEid) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int num = this.CountSelected();
      bool flag = this.IsEntitySelected(address.entityID);
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      // isAttachedMenu is always true here, so the card is looked up by id through the match
      // manager.
      Card3D card3D = this.isAttachedMenu ? this.matchManager.GetCard(address.entityID, default(MatchLogic.BoardPos), -1, true, false) : this.FindCard(address, FTUEMatchManager.Instance == null ? null : FTUEMatchManager.Instance.focusedCard);
      if (card3D == null) {
        this.screens.Speech.A(StringTable.Fr(), true);
        FileLogger.Log(StringTable.FS() + address.entityID);
        return;
      }
      card3D = ResolveTargetableCard(card3D);
      bool flag2 = false;
      try {
        flag2 = targetingHandler.TryTargetCard(card3D, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.Fs() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.FT(), new object[] {
      address.entityID,
      this.isAttachedMenu,
      flag2,
      flag,
      card3D.owner?.GetType().Name ?? StringTable.cg(),
      }) + (flag2 ? StringTable.R() : StringTable.Ft() + this.DescribeTargeting(card3D) + StringTable.FD()));
      // On a board-attached menu the child card may not be targetable until its parent is opened.
      // Park it in pendingEntityId so Reset retries it on later frames instead of reporting a
      // failure now.
      if (!flag2 && !flag && this.boardAttachedMenu != null && !string.IsNullOrEmpty(parentEid)) {
        this.pendingEntityId = address.entityID;
        this.pendingParentId = parentEid ?? StringTable.R();
        this.pendingAttempts = 0;
        FileLogger.Log(StringTable.FU() + address.entityID + StringTable.Fu() + parentEid);
        return;
      }
      this.AnnounceSelectionResult(num, label, flag2);
    }
    private void AnnounceSelectionResult(int previousCount, string label, bool targeted) {
      int num = this.CountSelected();
      this.selectedCount = num;
      if (num > previousCount) {
        // With a maximum of one, a new pick submits at once.
        if (this.entityMax == 1) {
          this.submitted = true;
          this.entityOverlay?.SubmitClicked();
          return;
        }
        this.screens.Speech.A(string.Format(StringTable.FV(), label, num, this.entityMax), true);
        return;
      }
      else {
        if (num < previousCount) {
          this.screens.Speech.A(string.Format(StringTable.Fv(), label, num), true);
          return;
        }
        this.screens.Speech.A(targeted ? StringTable.FW() : StringTable.Fr(), true);
        return;
      }
    }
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
        string text = null;
        try {
          text = ((ICardDistributor)this.boardAttachedMenu.GetAttachmentDistributor())?.CurrentDistributingEndpoint?.EndpointID;
        } catch {}
        // Targeting the child only works once its parent is the current distributing endpoint;
        // until then keep waiting.
        if (text != this.pendingParentId) {
          // Nudge the board once every 8 attempts rather than every frame, so the game's own
          // transition can finish between nudges.
          if (this.pendingAttempts % 8 == 0) {
            if (!string.IsNullOrEmpty(text)) {
              try {
                // Another card is open for distribution, so put it back first; on a later attempt
                // the endpoint is empty and the parent gets clicked.
                this.boardAttachedMenu.ReturnCardsInSelectionModeToTinyBoard();
              } catch (Exception e) {
                FileLogger.LogError(StringTable.Fw() + e.Message);
              }
            } else {
              Card3D card3D3 = this.matchManager.GetCard(this.pendingParentId, default(MatchLogic.BoardPos), -1, true, false);
              if (card3D3 != null) {
                this.ClickCard(card3D3);
              }
            }
          }
          // With one attempt per Reset call, 120 attempts bound the wait before the request is
          // dropped and the player is told.
          if (++this.pendingAttempts >= 120) {
            this.AbandonPendingAttachment();
          }
          return;
        }
      }
      int num2 = this.CountSelected();
      Card3D card3D = this.matchManager.GetCard(this.pendingEntityId, default(MatchLogic.BoardPos), -1, true, false);
      if (card3D != null) {
        card3D = ResolveTargetableCard(card3D);
      }
      bool flag = false;
      if (card3D != null && targetingHandler != null) {
        try {
          flag = targetingHandler.TryTargetCard(card3D, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.FX() + e.Message);
        }
      }
      if (flag) {
        string text2 = this.options.FirstOrDefault(this.IsPendingOption)?.Label ?? StringTable.E();
        this.pendingEntityId = StringTable.R();
        this.pendingParentId = StringTable.R();
        this.AnnounceSelectionResult(num2, text2, true);
        return;
      }
      if (++this.pendingAttempts >= 120) {
        this.AbandonPendingAttachment();
        return;
      }
    }
    private void AbandonPendingAttachment() {
      FileLogger.Log(StringTable.Fx() + this.pendingEntityId + StringTable.FY() + this.pendingParentId + StringTable.Cy());
      this.pendingEntityId = StringTable.R();
      this.pendingParentId = StringTable.R();
      this.screens.Speech.A(StringTable.Fy(), true);
    }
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
    private bool IsEntitySelected(string entityId) {
      return this.entitySelection != null && this.entitySelection.selectionGroups.Any(group => group.selectedOptions.Any(option => option.entityID == entityId));
    }
    private static bool IsCardReady(Card3D card) {
      if (card == null) {
        return false;
      }
      try {
        if (card.positioner != null && card.positioner.isAnimating) {
          return false;
        }
        Card3D card3D = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
        if (card3D != null && card3D == card && !card.cardFocused) {
          return false;
        }
      } catch {}
      return true;
    }
    private void Defer(Action action) {
      this.deferredAction = action;
    }
    private string DescribeTargeting(Card3D card) {
      try {
        CardTargetingHandler cardTargetingHandler = this.matchManager?.TargetingHandler;
        string value = (cardTargetingHandler == null) ? StringTable.Fz() : cardTargetingHandler.CurrentContextLabel;
        bool value2 = cardTargetingHandler != null && cardTargetingHandler.AreAnyCardsTargetable;
        FTUEMatchManager ftue = FTUEMatchManager.Instance;
        if (ftue == null) {
          return string.Format(StringTable.fA(), value, value2);
        }
        string value3 = (ftue.focusedCard == null) ? StringTable.cg() : ftue.focusedCard.entityID;
        bool flag;
        try {
          if (ftuePermitMethod == null) {
            ftuePermitMethod = typeof(FTUEMatchManager).GetMethod(StringTable.fa(), BindingFlags.Instance | BindingFlags.NonPublic);
          }
          flag = ftuePermitMethod == null || (bool)ftuePermitMethod.Invoke(ftue, new object[] {
            card,
          });
        } catch {
          flag = true;
        }
        return string.Format(StringTable.fB(), new object[] {
        value,
        value2,
        value3,
        card.blockDrag,
        flag,
        });
      } catch (Exception e) {
        return StringTable.fb() + e.Message;
      }
    }
    private void SelectEntityByName(string name) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int num = this.CountSelected();
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      Card3D card3D = this.FindSelectableCard(name);
      if (card3D != null && !IsCardReady(card3D)) {
        this.Defer(() => {
          this.SelectEntityByName(name);
        });
        return;
      }
      if (card3D == null) {
        this.screens.Speech.A(string.Format(StringTable.fC(), name, this.CountSelected(), this.entityMax), true);
        FileLogger.Log(string.Format(StringTable.fc(), name, this.CountSelected(), this.entityMax));
        return;
      }
      bool flag = false;
      try {
        flag = targetingHandler.TryTargetCard(card3D, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fD() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.fd(), name, flag, card3D.entityID) + (flag ? StringTable.R() : StringTable.Ft() + this.DescribeTargeting(card3D) + StringTable.FD()));
      this.AnnounceSelectionResult(num, name, flag);
    }
    private void SelectEntityGroup(string name, string parentId, List<string> entityIds) {
      if (this.entityOverlay == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      if (targetingHandler == null) {
        return;
      }
      int num = this.CountSelected();
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.FR() + e.Message);
      }
      bool flag = false;
      string text = StringTable.R();
      foreach (string entityID in entityIds) {
        if (!this.IsEntitySelected(entityID)) {
          Card3D card3D = this.matchManager.GetCard(entityID, default(MatchLogic.BoardPos), -1, true, false);
          if (!(card3D == null)) {
            card3D = ResolveTargetableCard(card3D);
            if (!IsCardReady(card3D)) {
              this.Defer(() => {
                this.SelectEntityGroup(name, parentId, entityIds);
              });
              return;
            }
            try {
              flag = targetingHandler.TryTargetCard(card3D, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
            } catch (Exception e) {
              FileLogger.LogError(StringTable.fE() + e.Message);
            }
            if (flag) {
              text = entityID;
              break;
            }
          }
        }
      }
      FileLogger.Log(string.Format(StringTable.fe(), new object[] {
      name,
      parentId,
      flag,
      text,
      this.CountSelected(),
      this.entityMax,
      }));
      // Nothing targeted and count unchanged means no copy could be picked.
      if (!flag && this.CountSelected() == num) {
        this.screens.Speech.A(string.Format(StringTable.fC(), name, this.CountSelected(), this.entityMax), true);
        return;
      }
      this.AnnounceSelectionResult(num, name, flag);
    }
    /// <summary>
    /// The tutorial-focused copy wins; else the first unselected copy in selection owners, then in
    /// the overlay's hand.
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
          foreach (Card3D cd in owner.GetCardsAccessibleForTargeting()) {
            if (cd == null) {
              continue;
            }
            if (GetCardName(cd.entityID) != name) {
              continue;
            }
            if (!this.IsEntitySelected(cd.entityID)) {
              if (focus != null && cd == focus) {
                return cd;
              }
              if (fallback == null) {
                fallback = cd;
              }
            }
          }
        }

        if (fallback != null) {
          return fallback;
        }

        var hp = this.entityOverlay as IHandProvider;
        if (hp != null) {
          var hand = hp.Hand;
          if (hand != null) {
            foreach (Card3D cd in hand.GetCardsAccessibleForTargeting()) {
              if (cd == null) {
                continue;
              }
              if (GetCardName(cd.entityID) != name) {
                continue;
              }
              if (!this.IsEntitySelected(cd.entityID)) {
                if (focus != null && cd == focus) {
                  return cd;
                }
                if (fallback == null) {
                  fallback = cd;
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
    private static Card3D ResolveTargetableCard(Card3D card) {
      SelectionCardOwner selectionCardOwner = card.owner as SelectionCardOwner;
      if (selectionCardOwner == null) {
        return card;
      }
      try {
        var cardsAccessibleForTargeting = selectionCardOwner.GetCardsAccessibleForTargeting();
        foreach (Card3D card3D2 in cardsAccessibleForTargeting) {
          // Compare references so the card is kept as-is when the owner already exposes this exact
          // instance.
          if ((object)card3D2 == card) {
            return card;
          }
        }
        // int.MinValue marks a card with no data row, so such a card is never matched by
        // archetype.
        int num = (card.cardDataRow == null) ? int.MinValue : card.cardDataRow.ArchetypeID;
        if (num != int.MinValue) {
          // The owner may hold a different instance of the same card; any card with the same
          // ArchetypeID is used in its place.
          foreach (Card3D card3D3 in cardsAccessibleForTargeting) {
            if (card3D3 != null && card3D3.cardDataRow != null && card3D3.cardDataRow.ArchetypeID == num) {
              return card3D3;
            }
          }
        }
      } catch (Exception e) {
        FileLogger.LogWarning(StringTable.fG() + e.Message);
      }
      return card;
    }
    private Card3D FindCard(MatchLogic.CardAddress addr, Card3D focused) {
      if (focused != null) {
        return focused;
      }
      foreach (SelectionCardOwner selectionCardOwner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None)) {
        if (!(selectionCardOwner == null)) {
          if (!selectionCardOwner.AreHeldCardsConsideredSelected) {
            foreach (Card3D card3D2 in ((BaseCardOwner)selectionCardOwner).GetOwnedCards()) {
              if (card3D2 != null && card3D2.entityID == addr.entityID) {
                return card3D2;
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
    private void SelectBoardCard(string entityId) {
      if (this.boardMenu == null || this.boardGroup == null || this.matchManager == null) {
        return;
      }
      Card3D card3D = this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      IOverrideCardClickListener overrideCardClickListener = (card3D == null || card3D.Interactions == null) ? null : card3D.Interactions.OverrideClickListener;
      if (card3D == null || overrideCardClickListener == null) {
        FileLogger.LogWarning(StringTable.fh() + entityId + StringTable.fI() + ((card3D == null) ? StringTable.cg() : StringTable.fi()) + StringTable.Cy());
        this.screens.Speech.A(StringTable.fJ(), true);
        return;
      }
      try {
        ((ICardClickListener)overrideCardClickListener).OnCardClicked(card3D, false);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fj() + e.Message);
      }
      FileLogger.Log(string.Format(StringTable.fK(), entityId, this.boardGroup.selectedOptions.Count, this.IsHandlerOpen()));
      if (!this.IsHandlerOpen()) {
        this.submitted = true;
        return;
      }
      this.selectedCount = this.boardGroup.selectedOptions.Count;
      // Reaching the maximum confirms the board selection automatically.
      if (this.selectedCount >= this.maxSelections) {
        this.submitted = true;
        this.ConfirmBoardSelection();
        return;
      }
      this.screens.Speech.A(string.Format(StringTable.fk(), this.selectedCount, this.maxSelections, this.maxSelections - this.selectedCount), true);
    }
    private void ConfirmBoardSelection() {
      try {
        (typeof(BoardSelectionMenu).GetMethod(StringTable.fL(), BindingFlags.Instance | BindingFlags.NonPublic))?.Invoke(this.boardMenu, null);
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fl() + e.Message);
      }
    }
    private void BuildActionOptions(ActionSelectionOverlay overlay, MatchLogic.ActionSelection selection, MatchLogic.PlayerSelection request) {
      CardDatabaseManager cardDatabase = ManagerSingleton<CardDatabaseManager>.instance;
      RainierClientSDK.MatchInfo currentMatch = NetworkMatchController.currentMatchInfo;
      if (cardDatabase == null || currentMatch == null || selection.options == null) {
        return;
      }
      // Costs are read out only when energyFillDisplayMode is not 0.
      bool flag = selection.energyFillDisplayMode != 0;
      string text = GetCardName(request.originCardEntityID);
      for (int optionIndex = 0; optionIndex < selection.options.Count; optionIndex++) {
        MatchLogic.ActionOption actionOption = selection.options[optionIndex];
        int dataIndex;
        if (actionOption != null && int.TryParse(actionOption.actionSourceID, out dataIndex)) {
          CardDatabase.DataAccess.CardActionDataRow cardActionDataRow = cardDatabase.TryGetActionFromDatabase(dataIndex);
          MatchLogic.CardAction cardAction = currentMatch.GetAction(actionOption.actionGUID) as MatchLogic.CardAction;
          if (cardActionDataRow != null && cardAction != null) {
            int index2 = optionIndex;
            string text2 = GetParentName(actionOption.parentEntityID) ?? StringTable.R();
            this.options.Add(new SelectionOption {
              Label = FormatAction(cardActionDataRow, cardAction, flag),
              ParentLabel = ((text2.Length > 0 && text2 != text) ? text2 : null),
              EntityId = actionOption.parentEntityID,
              OnSelect = () => {
                this.submitted = true;
                overlay.SelectOption(index2);
              },
            });
          }
        }
      }
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = StringTable.fM();
      }
      if (text != StringTable.E()) {
        this.title = text + StringTable.m() + this.title;
      }
    }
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
      body = CardTextHelper.ReplaceSymbols(body).Trim().TrimEnd(new char[] {
      '.',
      });
      if (body.Length <= 0) {
        return summary;
      }
      return summary + StringTable.m() + body;
    }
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
    private void PromoteCard(string entityId) {
      if (this.promotionMenu == null || this.matchManager == null) {
        return;
      }
      CardTargetingHandler targetingHandler = this.matchManager.TargetingHandler;
      Card3D card3D = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
      Card3D card3D2 = card3D ?? this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      try {
        targetingHandler.RefreshPlacementContext();
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fN() + e.Message);
      }
      // The card is checked first so a card that cannot be targeted is never tried.
      bool flag = card3D2 != null && targetingHandler.IsCardTargetable(card3D2);
      bool flag2 = false;
      if (card3D2 != null && flag) {
        try {
          flag2 = targetingHandler.TryTargetCard(card3D2, ClickReleaseAutoPlacementInitiator.ReusableInitiator, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.fn() + e.Message);
        }
      }
      FileLogger.Log(StringTable.fO() + entityId + StringTable.fo() + ((card3D == null) ? StringTable.cg() : card3D.entityID) + StringTable.G() + string.Format(StringTable.fP(), new object[] {flag,
      flag2,
      this.promotionMenu.IsAutoPlacementSupported,
      this.IsHandlerOpen(),
      }));
      if (!this.IsHandlerOpen()) {
        this.submitted = true;
        return;
      }
      // After a targeting attempt the target is cleared while the menu stays open.
      if (flag2) {
        try {
          targetingHandler.ClearTarget(false, false);
        } catch (Exception e) {
          FileLogger.LogError(StringTable.fp() + e.Message);
        }
      }
      this.screens.Speech.A(StringTable.fQ(), true);
    }
    private void BeginDistribution(AttachmentDistributionSelectionMenu menu, MatchLogic.ReparentSelection selection) {
      this.distributionMenu = menu;
      this.reparentSelection = selection;
      this.maxSelections = 0;
      this.BuildDistributionSources(false);
    }
    private void BuildDistributionSources(bool announce = true) {
      this.options.Clear();
      this.reparentSourceName = null;
      if (this.reparentSelection != null) {
        System.Collections.Generic.Dictionary<string, List<string>> dictionary = new Dictionary<System.String, List<System.String>>();
        System.Collections.Generic.List<string> list = new List<System.String>();
        foreach (MatchLogic.ReparentOption reparentOption in this.reparentSelection.reparentOptions) {
          // Only options with no new parent yet are sources still to place.
          if (reparentOption != null && !string.IsNullOrEmpty(reparentOption.entityID) && string.IsNullOrEmpty(reparentOption.newParentEntityID)) {
            string text = GetCardName(reparentOption.entityID);
            List<string> list2;
            if (!dictionary.TryGetValue(text, out list2)) {
              list2 = new List<string>();
              dictionary[text] = list2;
              list.Add(text);
            }
            list2.Add(reparentOption.entityID);
          }
        }
        foreach (string text2 in list) {
          string sourceName = text2;
          this.options.Add(new SelectionOption {
            Label = text2,
            ChildIds = dictionary[text2],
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
    private void SelectDistributionTarget(string entityId) {
      if (this.distributionMenu == null || this.matchManager == null) {
        return;
      }
      Card3D card3D = this.FindDistributionSourceCard(this.reparentSourceName);
      if (card3D == null) {
        this.screens.Speech.A(StringTable.fS(), true);
        this.BuildDistributionSources(true);
        return;
      }
      Card3D card3D2 = this.matchManager.GetCard(entityId, default(MatchLogic.BoardPos), -1, true, false);
      if (card3D2 == null) {
        this.screens.Speech.A(StringTable.fs(), true);
        return;
      }
      this.StartDistributionDrag(card3D, card3D2);
    }
    private Card3D FindDistributionSourceCard(string sourceName) {
      if (this.matchManager == null || this.reparentSelection == null) {
        return null;
      }
      Card3D card3D = (FTUEMatchManager.Instance == null) ? null : FTUEMatchManager.Instance.focusedCard;
      if (card3D != null && this.reparentSelection.reparentOptions.Any(o => o != null && o.entityID == card3D.entityID && string.IsNullOrEmpty(o.newParentEntityID))) {
        if (sourceName == null || GetCardName(card3D.entityID) == sourceName) {
          return card3D;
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
    private int CountDistributionSources(string sourceName) {
      if (this.reparentSelection == null) {
        return 0;
      }
      int num = 0;
      foreach (MatchLogic.ReparentOption reparentOption in this.reparentSelection.reparentOptions) {
        if (reparentOption != null && !string.IsNullOrEmpty(reparentOption.entityID) && string.IsNullOrEmpty(reparentOption.newParentEntityID)) {
          if (sourceName == null || !(GetCardName(reparentOption.entityID) != sourceName)) {
            num++;
          }
        }
      }
      return num;
    }
    private bool IsReceivableInFtue(Card3D card) {
      try {
        return FTUEMatchManager.Instance.DoesFTUEPermitCardReceivability(card);
      } catch {
        return true;
      }
    }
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
      // Disarm before targeting so a placement left over from an earlier drag cannot fire on the
      // new source.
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
    private void UpdateDistributionDrag() {
      if (this.matchManager == null || this.distributionReceiver == null) {
        this.CancelDistributionDrag();
        return;
      }
      this.distributionInitiator.SetReceiver(this.distributionReceiver);
      // The receiver is set again each frame and placement is armed only on the second frame, so
      // the targeting handler has one frame to register the drag before the drop.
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
    private void FinishDistribution() {
      if (this.distributionMenu == null) {
        return;
      }
      this.submitted = true;
      try {
        MethodInfo method = typeof(AttachmentDistributionSelectionMenu).GetMethod(StringTable.fV(), BindingFlags.Instance | BindingFlags.NonPublic);
        if (method != null) {
          // The method takes one enum argument; the value 0 is passed by converting to whatever
          // enum type the parameter declares.
          Type parameterType = method.GetParameters()[0].ParameterType;
          method.Invoke(this.distributionMenu, new object[] {
            Enum.ToObject(parameterType, 0),
          });
        }
      } catch (Exception e) {
        FileLogger.LogError(StringTable.fv() + e.Message);
      }
    }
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
      string text = this.GetDistributingEndpointId();
      // A move that starts with a source already open for distribution uses that source, unless
      // the endpoint id equals the fw() marker.
      if (selection.fromDamageSelections.Count > 0 && !string.IsNullOrEmpty(text) && text != StringTable.fw()) {
        this.damageSourceId = text;
      }
      this.HookTargetingEvents();
      this.maxSelections = 0;
      this.BuildDamageOptions();
      if (string.IsNullOrWhiteSpace(this.title)) {
        this.title = (IsDamageMove ? StringTable.fx() : string.Format(StringTable.fX(), selection.maxMovableDamageTotal, (selection.maxMovableDamageTotal == 1) ? StringTable.R() : StringTable.CS()));
      }
    }
    private bool IsDamageMove => this.damageSelection != null && this.damageSelection.fromDamageSelections.Count > 0;
    private void BuildDamageOptions() {
      this.options.Clear();
      if (this.damageSelection == null || this.damageEvaluator == null) {
        return;
      }
      // Moves ask for a source card first; placements and moves with a chosen source go straight
      // to target cards.
      if (this.IsDamageMove && this.damageSourceId == null) {
        this.BuildDamageSources();
        return;
      }
      this.BuildDamageTargets();
    }
    private void BuildDamageSources() {
      if (this.damageEvaluator == null) {
        return;
      }
      System.Collections.Generic.List<string> list = this.damageEvaluator.GetCardsWithDistributableDamage(this.GetDistributingEndpointId()).Distinct().ToList();
      var focusedId = this.GetFtueFocusedId();
      // When the tutorial focuses one of the sources, only that one is offered.
      if (focusedId != null && list.Contains(focusedId)) {
        list = new List<string>() { focusedId };
      }
      // A single source is chosen at once, without announcing, so there is no one-item menu to
      // confirm.
      if (list.Count == 1) {
        this.SelectDamageSource(list[0], false);
        return;
      }
      foreach (string sourceID in list) {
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
    private void SelectDamageSource(string sourceId, bool announce = true) {
      string focusedId = this.GetFtueFocusedId();
      // During the tutorial the focused card overrides whatever the player picked, as long as it
      // still has damage to give.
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
    private bool ArmDamageSource() {
      if (this.damageSourceId == null || this.matchManager == null || this.damageMenu == null) {
        return false;
      }
      Card3D card3D = this.matchManager.GetCard(this.damageSourceId, default(MatchLogic.BoardPos), -1, true, false);
      if (card3D == null) {
        return false;
      }
      // If the source is not the current endpoint, clicking it has to make it one; only the
      // distribute-from-card click listener can do that, and the endpoint is read again to
      // confirm.
      if (this.GetDistributingEndpointId() != this.damageSourceId) {
        if (!(card3D.Interactions?.OverrideClickListener is DistributeDamageFromCardOnClick)) {
          FileLogger.LogWarning(StringTable.fZ() + this.damageSourceId + StringTable.fz());
          return false;
        }
        this.ClickCard(card3D);
        if (this.GetDistributingEndpointId() != this.damageSourceId) {
          FileLogger.LogWarning(StringTable.GA() + this.damageSourceId);
          return false;
        }
        this.damageSourceArmed = true;
        FileLogger.Log(string.Format(StringTable.Ga(), this.damageSourceId, this.GetDamageCards().Count));
        return true;
      } else {
        this.damageSourceArmed = true;
        // The source is already the endpoint. With tutorial secondary targeting, the drag method
        // is also invoked by reflection so the tutorial sees a drag begin.
        if (FtueState.HasSecondaryTargeting(this.matchManager) && FTUEMatchManager.Instance != null) {
          try {
            if (damageDragMethod == null) {
              damageDragMethod = typeof(ReparentDamageMenu).GetMethod(StringTable.GB(), BindingFlags.Instance | BindingFlags.NonPublic);
            }
            damageDragMethod?.Invoke(this.damageMenu, new object[] {
              card3D,
              true,
            });
            FileLogger.Log(StringTable.Gb() + card3D.entityID);
          } catch (Exception e) {
            FileLogger.LogError(StringTable.GC() + e.Message);
          }
        }
        return true;
      }
    }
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
    private void BuildDamageTargets() {
      this.options.Clear();
      if (this.damageSelection == null || this.damageEvaluator == null) {
        return;
      }
      bool flag = this.damageSourceId != null;
      foreach (string sourceID in this.damageEvaluator.GetEntityIDsForValidDamageReceivers(this.damageSourceId).Distinct()) {
        this.options.Add(new SelectionOption {
          Label = (flag ? StringTable.GD() : StringTable.Gc()) + GetCardName(sourceID),
          EntityId = sourceID,
          OnSelect = () => {
            this.MoveDamageTo(sourceID);
          },
        });
      }
      if (flag) {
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
    private void MoveDamageTo(string targetId) {
      if (this.damageMenu == null || this.matchManager == null) {
        return;
      }
      // Only one damage drag at a time; the placement callbacks clear this flag.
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
      ICardPlacementReceiver tgtCard = this.matchManager.GetCard(targetId, default(MatchLogic.BoardPos), -1, true, false);
      if (tgtCard == null) {
        this.screens.Speech.A(StringTable.Ge(), true);
        return;
      }
      // While the tutorial dims input, a card that is missing or not targetable yet is a wait, not
      // a failure: the move is stored and replayed by DragDamageBlockCards_Postfix,
      // FocusBlockDrag_Postfix or OnTargetabilityEvaluated.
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
      // Receiver set before targeting and armed only after TryTargetCard succeeds; a failed
      // attempt disarms again so no drop stays queued.
      this.damageInitiator.DisarmPlacement();
      this.damageInitiator.SetReceiver(tgtCard);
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
      // damagePlaced is reset here and set by ReactToSuccessfulPlacement_Postfix;
      // OnPlacementEvaluationEnded uses it to tell a drop that landed from one that did not.
      this.damageTargetId = targetId;
      this.damagePlaced = false;
      this.damageDragPending = true;
      this.damageInitiator.ArmPlacement();
    }
    private Card3D GetDraggableDamageCard() {
      var list = this.GetDamageCards();
      if (list.Count == 0) {
        return null;
      }
      // With the drag coach active only the focused damage card may be dragged; returning null
      // makes MoveDamageTo wait.
      if (FtueState.DragDamageCoachActive && FTUEMatchManager.Instance != null) {
        Card3D c = FTUEMatchManager.Instance.focusedCard;
        if (c == null) {
          return null;
        }
        foreach (var x in list) {
          if ((object)x == c) {
            return x;
          }
        }
        return null;
      }
      return list[0];
    }
    private System.Collections.Generic.List<Card3D> GetDamageCards() {
      var dc = (this.damageMenu != null) ? this.damageMenu.GetDamageController() : null;
      if (dc == null) {
        return new List<Card3D>();
      }
      try {
        return dc.GetDamageCards().Where(c => c != null).ToList();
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
    private void OnDamagePlaced(ICardPlacementReceiver receiver) {
      this.pendingDamageAction = null;
      string text = this.damageTargetId;
      try {
        Card3D card3D = receiver as Card3D;
        if ((object)card3D != null && !string.IsNullOrEmpty(card3D.entityID)) {
          text = card3D.entityID;
        }
      } catch {}
      if (this.damageMenu == null || !this.IsHandlerOpen()) {
        return;
      }
      this.BuildDamageOptions();
      this.index = 0;
      this.detailIndex = -1;
      this.detailLines = null;
      this.screens.Speech.A(this.DescribeDamageOn(text), true);
      if (this.options.Count > 0) {
        this.AnnounceOption(this.index, false);
      }
    }
    private string DescribeDamageOn(string entityId) {
      string text = GetCardName(entityId);
      try {
        DamageSelection selection = this.damageSelection;
        DamageSelectionFinal damageSelectionFinal;
        if (selection == null) {
          damageSelectionFinal = null;
        } else {
          damageSelectionFinal = selection.finalDamageSelections.FirstOrDefault(o => o.entityID == entityId);
        }
        DamageSelectionFinal damageSelectionFinal2 = damageSelectionFinal;
        // newDamageCounters is multiplied by 10 for the spoken amount, so 3 counters are read as
        // 30.
        return (damageSelectionFinal2 == null) ? string.Concat(StringTable.Gh(), text, StringTable.GI()) : string.Format(StringTable.Gi(), text, damageSelectionFinal2.newDamageCounters * 10);
      } catch {
        return StringTable.Gh() + text;
      }
    }
    private void OnPlacementEvaluationEnded() {
      if (!this.damageDragPending) {
        return;
      }
      this.damageDragPending = false;
      // The drop landed; OnDamagePlaced has already rebuilt the menu and spoken.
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
    private void RunPendingDamageAction() {
      // Taken and cleared before running, so the action can store itself again without being lost
      // or run twice.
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
    private bool IsDoneRepositioning() {
      try {
        return this.damageMenu != null && doneRepositioningField?.GetValue(this.damageMenu) is true;
      } catch {}
      return false;
    }
    private void HookTargetingEvents() {
      // targetingHooked keeps handlers from being added twice; UnhookTargetingEvents clears it
      // even when removal throws.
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
    private void OnTargetabilityEvaluated(TPCI.Rainier.Match.Targeting.ITargetCardPlacementContext context) {
      if (this.pendingDamageAction == null || this.damageMenu == null) {
        return;
      }
      // Targetability events from other placement contexts are ignored.
      if ((object)context != this.damageMenu) {
        return;
      }
      this.RunPendingDamageAction();
    }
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
    private string GetFtueFocusedId() {
      if (!FtueState.HasSecondaryTargeting(this.matchManager)) {
        return null;
      }
      var ftue = FTUEMatchManager.Instance;
      var c = (ftue != null) ? ftue.focusedCard : null;
      if (!(c != null)) {
        return null;
      }
      return c.entityID;
    }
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
    private static string GetCardName(string entityId) {
      var mm = MatchManager.GetInstanceFromScene();
      string n = null;
      if (mm != null && mm.TryGetCardNameFromEntityID(entityId, ref n, true)) {
        return n;
      }
      return StringTable.E();
    }
    private void BuildTextOptions(TextSelectionOverlay overlay) {
      var optionTexts = overlay.GetOptions();
      if (optionTexts == null) {
        return;
      }
      for (int sel = 0; sel < optionTexts.Count; sel++) {
        var opt = optionTexts[sel];
        if (string.IsNullOrEmpty(opt) || opt == StringTable.Gn()) {
          continue;
        }
        int capturedIndex = sel;
        string displayText = LocalizationCache.GetCachedString(opt) ?? opt;
        this.options.Add(new SelectionOption {
          Label = displayText,
          OnSelect = () => {
            this.submitted = true;
            overlay.SelectOption(capturedIndex);
          },
        });
      }
    }
    public void Activate() {
      if (this.isResuming) {
        return;
      }
      this.AnnounceAll();
    }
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
    private void AnnounceOption(int position, bool interrupt) {
      if (position < 0 || position >= this.options.Count) {
        return;
      }
      SelectionOption option = this.options[position];
      string text = this.DescribeOption(position);
      // A parent label is spoken only when it changes, so a run of options under one parent names
      // it once.
      if (!string.IsNullOrEmpty(option.ParentLabel) && option.ParentLabel != this.lastParentLabel) {
        this.screens.Speech.A(option.ParentLabel + StringTable.m() + text, interrupt);
      } else {
        this.screens.Speech.A(text, interrupt);
      }
      this.lastParentLabel = option.ParentLabel;
    }
    private string DescribeOption(int position) {
      SelectionOption option = this.options[position];
      if (option.ChildIds != null) {
        int num = option.ChildIds.Count(this.IsEntitySelected);
        int num2 = option.ChildIds.Count - num;
        string text = string.Format(StringTable.Go(), option.Label, num2);
        if (num > 0) {
          text += string.Format(StringTable.GP(), num);
        }
        return string.Format(StringTable.Gp(), text, position + 1, this.options.Count);
      }
      else {
        string marker = this.IsOptionSelected(option) ? StringTable.BM() : StringTable.R();
        return string.Format(StringTable.GQ(), new object[] {option.Label,
         marker, position + 1, this.options.Count,
        });
      }
    }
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
    private int CountSelected() {
      if (this.entitySelection == null) {
        // Without an entity selection only the first group is counted.
        return (this.firstGroup == null) ? 0 : this.firstGroup.selectedOptions.Count;
      }
      return this.entitySelection.selectionGroups.Sum(g => g.selectedOptions.Count);
    }
    public void Reset() {
      if (!this.IsHandlerOpen()) {
        this.Close();
        return;
      }
      // Keys are ignored while the game window lacks focus and once a submit has gone through, so
      // a stray key cannot act on a menu that is closing.
      if (!UnityEngine.Application.isFocused || this.submitted) {
        return;
      }
      // The steps below run in priority order and each returns at once, so at most one thing
      // happens per call: a drag in progress, a parked attachment retry, a damage cancel, a
      // deferred retry, then keyboard input.
      if (this.distributionDragActive) {
        this.UpdateDistributionDrag();
        return;
      }
      if (!string.IsNullOrEmpty(this.pendingEntityId)) {
        this.RetryPendingAttachment();
        return;
      }
      // Backspace or Escape drops a damage move that is waiting for the tutorial; otherwise the
      // move would fire later on its own.
      if (this.damageMenu != null && this.pendingDamageAction != null) {
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape)) {
          this.CancelPendingDamage();
          return;
        }
      }
      // Cleared before it runs, because the action may defer itself again when the card is still
      // not ready.
      if (this.deferredAction != null) {
        Action action = this.deferredAction;
        this.deferredAction = null;
        action();
        return;
      }
      // During a tutorial that focuses one damage source, pick it up automatically once it
      // appears.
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
      // Digits 1 to 9 on either keyboard row jump to the first nine options; KeyCode values for
      // each row are consecutive.
      for (int num = 1; num <= 9; num++) {
        if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Alpha1 + (num - 1)) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Keypad1 + (num - 1))) {
          this.JumpTo(num - 1);
          return;
        }
      }
    }
    private bool IsHandlerOpen() {
      PrizeCardSelectionMenu prizeCardSelectionMenu = this.currentHandler as PrizeCardSelectionMenu;
      if (prizeCardSelectionMenu != null) {
        return prizeCardSelectionMenu.IsAwaitingSelection;
      }
      BattleMenu battleMenu = this.currentHandler as BattleMenu;
      return battleMenu != null && battleMenu.isOpen;
    }
    private void Move(int step) {
      if (this.options.Count == 0) {
        return;
      }
      int num = UnityEngine.Mathf.Clamp(this.index + step, 0, this.options.Count - 1);
      if (num == this.index) {
        return;
      }
      this.index = num;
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
    private void JumpToSubmit() {
      int num = this.options.FindIndex(o => o.IsSubmit);
      if (num >= 0) {
        this.JumpTo(num);
      }
    }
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
          // Stepping back from the first detail line reads the option again.
          this.screens.Speech.A((this.detailIndex < 0) ? this.DescribeOption(this.index) : this.detailLines[this.detailIndex], true);
          return;
        }
        this.screens.Speech.A(this.DescribeOption(this.index), true);
        return;
      }
    }
    private void LoadDetailLines() {
      if (this.detailLines != null) {
        return;
      }
      // Detail lines load lazily for the current option and are dropped whenever the index moves.
      Card3D card3D = this.FindCardById(this.options[this.index].EntityId);
      this.detailLines = ((card3D != null) ? CardDisplayHelpers.GetCardDetailLines(card3D) : new System.Collections.Generic.List<string>());
      this.detailIndex = -1;
    }
    private Card3D FindCardById(string entityId) {
      if (string.IsNullOrEmpty(entityId)) {
        return null;
      }
      try {
        foreach (SelectionCardOwner selectionCardOwner in UnityEngine.Object.FindObjectsByType<SelectionCardOwner>(FindObjectsSortMode.None)) {
          if (!(selectionCardOwner == null)) {
            foreach (Card3D card3D2 in ((BaseCardOwner)selectionCardOwner).GetOwnedCards()) {
              if (card3D2 != null && card3D2.entityID == entityId) {
                return card3D2;
              }
            }
          }
        }
        if (this.matchManager != null) {
          foreach (Card3D card3D3 in CardDisplayHelpers.GetActiveCards(this.matchManager)) {
            if (card3D3 != null && card3D3.entityID == entityId) {
              return card3D3;
            }
          }
          foreach (CardDisplayHelpers.SlotKind slot in SearchSlots) {
            foreach (Card3D card3D4 in CardDisplayHelpers.GetCardsInSlot(this.matchManager, slot)) {
              if (card3D4 != null && card3D4.entityID == entityId) {
                return card3D4;
              }
            }
          }
        }
      } catch (Exception e) {
        FileLogger.LogWarning(StringTable.GR() + e.Message);
      }
      return null;
    }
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
    /// The target is cleared and both initiators disarmed so no armed drop outlives the menu.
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
    private bool IsPendingOption(SelectionOption option) {
      return option.EntityId == this.pendingEntityId;
    }
    private void ShowDistributionSources() {
      this.BuildDistributionSources(true);
    }
  }
}
