/*
 * Gives keyboard control and spoken feedback for the deck editor's add-card overlay. Harmony
 * postfixes on the overlay's setup and deactivate methods push one shared instance onto the
 * ScreenManager and later remove it. While it is pushed, Reset reads the current frame's key
 * presses and sends them to the focused area: card, purchase, stacks or details. Card data, deck
 * counts, purchase text and version stacks are read from the overlay through reflected members.
 * Any failure there becomes null, zero or an empty list. Selection lives in step, selectedPack,
 * selectedDetail and a detail-line cache keyed by card ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Accessibility2;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.Localization;
using TPCI.Rainier.Features.DeckEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Accessibility
{
	// Keyboard access to the deck editor's add-card overlay: browse the cards, change how many
	// copies the deck holds, buy the card, pick a version from the rarity drawer and read the
	// card's details line by line.
	internal sealed class AddCardOverlayPatch : INamedTarget
	{
		// The areas Up and Down move between. Purchase, Stacks and Details only appear while the
		// overlay has something to show for them.
		private enum FocusArea { Card, Purchase, Stacks, Details }

		/// <summary>
		/// Set by the constructor so the static postfixes can reach the object; only the most
		/// recently constructed instance receives patch calls.
		/// </summary>
		private static AddCardOverlayPatch instance;

		/// <summary>
		/// True only between the first Setup_Postfix push and removal by Deactivate_Postfix or by
		/// Reset finding no overlay.
		/// </summary>
		public static bool IsOpen => instance != null && instance.handlerActive;

		public string Name => StringTable.DO();

		private readonly ScreenManager manager;
		private AddCardOverlayManager overlay;
		private bool handlerActive;

		/// <summary>
		/// Current area; it can name an area that is no longer available, which MoveStep treats as
		/// the first position.
		/// </summary>
		private FocusArea step;
		/// <summary>
		/// Index into the filtered list from GetPackStacks, not into the drawer's raw stack list.
		/// </summary>
		private int selectedPack;
		private int selectedDetail;
		/// <summary>
		/// Card ID the description lines were built for; setting it to null forces
		/// RefreshDescription to rebuild them.
		/// </summary>
		private string descriptionCardId;
		private readonly List<string> description = new List<string>();

		public AddCardOverlayPatch(ScreenManager manager)
		{
			this.manager = manager;
			instance = this;
		}

		public static void ApplyPatches(Harmony harmony, ScreenManager manager)
		{
			// The instance must exist before patching, or the postfixes return at their null
			// check.
			new AddCardOverlayPatch(manager);

			// The setup method is matched by its exact five-parameter signature, so an overload
			// with other parameters is not patched.
			var target = AccessTools.Method(typeof(AddCardOverlayManager), StringTable.Do(), new Type[] {
				typeof(ArchetypeDBCards),
				typeof(CardDatabase.DataAccess.ICardDataRow),
				typeof(AddCardOverlayManager.CardLocation),
				typeof(MatchLogic.GameMode),
				typeof(AddCardOverlayManager.ArchetypeChangedDelegate)
			});
			// When setup cannot be found, nothing is patched, not even deactivate, so the target
			// is never pushed.
			if (target == null)
			{
				FileLogger.LogError(StringTable.DP());
				return;
			}

			harmony.Patch(
				target,
				postfix: new HarmonyMethod(AccessTools.Method(typeof(AddCardOverlayPatch), nameof(Setup_Postfix)))
			);

			// Deactivate is optional; without it the target is removed only when Reset finds the
			// overlay null.
			var deactivate = AccessTools.Method(typeof(AddCardOverlayManager), StringTable.DQ());
			if (deactivate != null)
			{
				harmony.Patch(
					deactivate,
					postfix: new HarmonyMethod(AccessTools.Method(typeof(AddCardOverlayPatch), nameof(Deactivate_Postfix)))
				);
			}

			FileLogger.Log(StringTable.DR());
		}

		// Setup runs each time the overlay is filled. The first call pushes this target; later
		// calls while it is active start over on the card area.
		private static void Setup_Postfix(AddCardOverlayManager __instance)
		{
			if (instance == null)
			{
				return;
			}

			// The overlay reference is stored before Push, so anything the push triggers already
			// reads the new overlay.
			instance.overlay = __instance;

			if (!instance.handlerActive)
			{
				instance.handlerActive = true;
				instance.manager.Push(instance);
			}
			else
			{
				// A repeat setup while active means new card content: drop any open drawer and
				// selection, then announce with interruption.
				instance.EnterCardBrowser();
				instance.AnnounceCurrentCard(true);
			}
		}

		// Fires when the overlay hides; only the overlay this target tracks removes it.
		private static void Deactivate_Postfix(AddCardOverlayManager __instance)
		{
			// Reference comparison keeps a deactivate from some other overlay instance from
			// removing this target.
			if (instance == null || instance.overlay != __instance || !instance.handlerActive)
			{
				return;
			}

			instance.handlerActive = false;
			instance.manager.Remove(instance);
			// Cleared after removal so later lookups on the overlay return null instead of reading
			// a hidden overlay.
			instance.overlay = null;
		}

		public void Activate()
		{
			EnterCardBrowser();
			// The name interrupts and the card is queued after it, so both are heard in order.
			manager.Speech.A(Name, true);
			AnnounceCurrentCard(false);
		}

		public void Focus()
		{
			EnterCardBrowser();

			// The flag is consumed here, so its message is spoken on one refocus only.
			if (CardPurchaseNavigator.PendingPopupSuppress)
			{
				CardPurchaseNavigator.PendingPopupSuppress = false;
				manager.Speech.A(StringTable.Dr(), true);
				AnnounceCurrentCard(false);
				return;
			}

			AnnounceCurrentCard(true);
		}

		public void Enter() { }

		public void Exit()
		{
			AnnounceCurrentCard(false);
		}

		public string GetDescription()
		{
			// With no overlay a fixed text is returned; otherwise a null card gives a null ID and
			// a deck count of 0.
			if (overlay == null)
			{
				return StringTable.DS();
			}

			CardDatabase.DataAccess.ICardDataRow card = GetStoredCard();
			return string.Format(
				StringTable.Ds(),
				step,
				card?.CardID,
				GetDeckCount(card)
			);
		}

		/// <summary>
		/// Handles at most one key action per call, in priority order: close, add or remove, Up or
		/// Down, Left or Right, then Enter.
		/// </summary>
		public void Reset()
		{
			if (overlay == null)
			{
				// The overlay can close without its Deactivate patch firing, so step aside.
				handlerActive = false;
				manager.Remove(this);
				return;
			}

			// Keys are ignored while the game window is unfocused.
			if (!Application.isFocused)
			{
				return;
			}

			if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
			{
				overlay.CloseAddCardOverlay();
				return;
			}

			if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) ||
				Input.GetKeyDown(KeyCode.Plus))
			{
				AdjustDeckCount(true);
				return;
			}

			if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
			{
				AdjustDeckCount(false);
				return;
			}

			// In Details, Down moves through lines instead of between areas, and Left and Right do
			// nothing there.
			if (Input.GetKeyDown(KeyCode.DownArrow))
			{
				if (step == FocusArea.Details)
				{
					MoveDetailSelection(1);
					return;
				}
				MoveStep(1);
				return;
			}

			if (Input.GetKeyDown(KeyCode.UpArrow))
			{
				if (step == FocusArea.Details)
				{
					MoveDetailUp();
					return;
				}
				MoveStep(-1);
				return;
			}

			if (Input.GetKeyDown(KeyCode.RightArrow))
			{
				if (step != FocusArea.Details)
				{
					AdjustCurrentStep(1);
				}
				return;
			}

			if (Input.GetKeyDown(KeyCode.LeftArrow))
			{
				if (step != FocusArea.Details)
				{
					AdjustCurrentStep(-1);
				}
				return;
			}

			if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
			{
				ActivateCurrentStep();
				return;
			}
		}

		/// <summary>
		/// Returns to a fresh card-area state; clearing descriptionCardId makes the next
		/// RefreshDescription rebuild the lines.
		/// </summary>
		private void EnterCardBrowser()
		{
			CloseRarityDrawer();
			step = FocusArea.Card;
			selectedPack = 0;
			selectedDetail = 0;
			descriptionCardId = null;
		}

		// Every area the user can reach right now, in browse order.
		private List<FocusArea> GetAvailableSteps()
		{
			// Rebuilt on every move because visibility changes. For example, hidden purchase
			// controls, three stacks and five detail lines give Card, Stacks, Details.
			var steps = new List<FocusArea> { FocusArea.Card };
			if (HasControlsVisible())
			{
				steps.Add(FocusArea.Purchase);
			}

			if (GetPackStacks().Count > 1)
			{
				steps.Add(FocusArea.Stacks);
			}

			// Refreshing here also updates the shared cache that the Details handlers then read.
			RefreshDescription();
			if (description.Count > 0)
			{
				steps.Add(FocusArea.Details);
			}

			return steps;
		}

		// Moves between the available areas, stopping at the ends.
		private void MoveStep(int delta)
		{
			List<FocusArea> steps = GetAvailableSteps();
			int position = steps.IndexOf(step);
			// If the current area has vanished, counting from 0 means Down lands on the second
			// available area, e.g. Purchase gone from Card, Details moves to Details.
			if (position < 0)
			{
				position = 0;
			}

			int newPosition = position + delta;
			// No wrapping: Up on the first area and Down on the last do nothing.
			if (newPosition < 0 || newPosition >= steps.Count)
			{
				return;
			}

			// The drawer is opened only when the Stacks area is announced, so leaving Stacks must
			// hide it.
			if (step == FocusArea.Stacks)
			{
				CloseRarityDrawer();
			}

			step = steps[newPosition];
			AnnounceCurrentStep();
		}

		private void AnnounceCurrentStep()
		{
			switch (step)
			{
				case FocusArea.Card:
					AnnounceCurrentCard(true);
					break;
				case FocusArea.Purchase:
					manager.Speech.A(GetPurchaseAnnouncement(), true);
					break;
				case FocusArea.Stacks:
					OpenRarityDrawer();
					// Preselects the stack that holds the shown card, so the first version read is
					// the current one.
					selectedPack = GetCurrentCardStackIndex();
					manager.Speech.A(StringTable.DT(), true);
					AnnounceCurrentPack(false);
					break;
				case FocusArea.Details:
					RefreshDescription();
					// Entering Details always restarts at the first line.
					selectedDetail = 0;
					manager.Speech.A(StringTable.Dt(), true);
					if (description.Count > 0)
					{
						manager.Speech.A(description[0], false);
					}
					break;
			}
		}

		private void AdjustCurrentStep(int delta)
		{
			switch (step)
			{
				case FocusArea.Card:
					BrowseCard(delta);
					break;
				case FocusArea.Stacks:
					AdjustPackSelection(delta);
					break;
			}
		}

		private void ActivateCurrentStep()
		{
			if (step == FocusArea.Stacks)
			{
				ActivateCurrentPack();
				return;
			}

			if (step == FocusArea.Purchase)
			{
				PurchaseCard();
				return;
			}

			// Enter in the Card or Details area closes the overlay.
			overlay?.CloseAddCardOverlay();
		}

		// ----- Purchase area -----

		private UnityEngine.UI.Button GetPurchaseButton()
		{
			if (overlay == null)
			{
				return null;
			}

			try
			{
				var parts = addCardPurchasePartsField?.GetValue(overlay) as AddCardPurchaseParts;
				if (parts != null)
				{
					// Searches upward from the purchase parts, including inactive objects, for the
					// enclosing button.
					return parts.GetComponentInParent<UnityEngine.UI.Button>(true);
				}
			}
			catch { }

			return null;
		}

		private bool HasControlsVisible()
		{
			if (overlay == null)
			{
				return false;
			}

			try
			{
				var parts = addCardPurchasePartsField?.GetValue(overlay) as AddCardPurchaseParts;
				// Either the parts being active in the hierarchy or the button being active and
				// enabled counts as visible; an exception in the first check falls through to the
				// second.
				if (parts != null && parts.gameObject.activeInHierarchy)
				{
					return true;
				}
			}
			catch { }

			var button = GetPurchaseButton();
			return button != null && button.isActiveAndEnabled;
		}

		private string GetPurchaseAnnouncement()
		{
			string purchaseText = GetPurchaseText();
			string announcement = string.IsNullOrEmpty(purchaseText)
				? StringTable.Du()
				: StringTable.DU() + purchaseText;

			Button purchaseButton = GetPurchaseButton();
			// A button that exists but is not interactable adds a suffix; a missing button adds
			// nothing.
			if (purchaseButton != null && !purchaseButton.IsInteractable())
			{
				announcement += StringTable.DV();
			}

			return announcement;
		}

		private void PurchaseCard()
		{
			if (overlay == null)
			{
				return;
			}

			try
			{
				overlay.PurchaseCardButtonActions();
			}
			catch { }
		}

		private string GetPurchaseText()
		{
			if (overlay == null)
			{
				return null;
			}

			try
			{
				LocText titleText = addCardTitleTextField?.GetValue(overlay) as LocText;
				LocText actionText = addCardActionTextField?.GetValue(overlay) as LocText;
				// A missing LocText adds nothing here, because null concatenates as an empty
				// string.
				string purchaseText = (titleText?.CurrentText + StringTable.G() + actionText?.CurrentText).Trim();
				return string.IsNullOrWhiteSpace(purchaseText) ? null : purchaseText;
			}
			catch { }

			return null;
		}

		private string GetDescriptionText()
		{
			if (overlay == null)
			{
				return null;
			}

			try
			{
				AnimatedSetActive group = addCardDescriptionGroupField?.GetValue(overlay) as AnimatedSetActive;
				// Returns null unless the description group is currently visible, so hidden text
				// is never read.
				if (group == null || !group.currentlyVisible)
				{
					return null;
				}

				var parts = new List<string>();
				// The false argument skips inactive children. Each nonblank text is trimmed and
				// joined; a visible group with no text gives a fixed string.
				foreach (TMP_Text tmpText in group.GetComponentsInChildren<TMP_Text>(false))
				{
					if (!string.IsNullOrWhiteSpace(tmpText.text))
					{
						parts.Add(tmpText.text.Trim());
					}
				}

				return parts.Count == 0 ? StringTable.Dv() : string.Join(StringTable.d(), parts);
			}
			catch { }

			return null;
		}

		// ----- Card area -----

		private void BrowseCard(int delta)
		{
			if (overlay == null)
			{
				return;
			}

			if (delta > 0)
			{
				((BigCardOverlayController)overlay).NextClicked();
			}
			else
			{
				((BigCardOverlayController)overlay).PrevClicked();
			}

			// The click can re-enter the patches and change handler state, so check again before
			// announcing.
			if (!handlerActive || overlay == null)
			{
				return;
			}

			EnterCardBrowser();
			AnnounceCurrentCard(true);
		}

		// Speaks the details of the card the overlay is currently browsing, resolved from the
		// overlay itself so the announcement can never disagree with the screen.
		private void AnnounceCurrentCard(bool interrupt)
		{
			// With no card from the overlay, only the target name is spoken.
			CardDatabase.DataAccess.ICardDataRow storedCard = GetStoredCard();
			if (storedCard == null)
			{
				manager.Speech.A(Name, interrupt);
				return;
			}

			CardDatabase.DataAccess.CardDataRow card =
				ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(storedCard.CardID);

			// Falls back to the raw card ID when the database has no row for it; rarity prefers
			// the overlay's row over the database row.
			string name = card != null ? CardTextHelper.GetCardDisplayName(card) : storedCard.CardID;
			string rarity = CardTextHelper.GetRarityWithVariant(storedCard)
				?? CardTextHelper.GetRarityWithVariant(card);

			int copiesInDeck = GetDeckCount(storedCard);
			int copiesOwned = GetOwnedCount(storedCard);

			var builder = new StringBuilder(name);
			if (!string.IsNullOrEmpty(rarity))
			{
				builder.Append(StringTable.d()).Append(rarity);
			}

			string set = CardTextHelper.GetSetLabel(storedCard);
			if (!string.IsNullOrEmpty(set))
			{
				builder.Append(StringTable.d()).Append(set);
			}

			builder.Append(StringTable.d()).Append(copiesInDeck).Append(StringTable.DW());

			// Owned copies are spoken when positive; otherwise a not-owned text follows, plus the
			// count from GetPackCount when above zero.
			if (copiesOwned > 0)
			{
				builder.Append(StringTable.d()).Append(copiesOwned).Append(StringTable.Dw());
			}
			else
			{
				builder.Append(StringTable.DX());

				int packs = GetPackCount();
				if (packs > 0)
				{
					builder.Append(StringTable.d()).Append(packs).Append(StringTable.Dx());
				}
			}

			// Purchase controls and description text are mutually exclusive: a purchase hint when
			// controls show, else any visible description.
			if (HasControlsVisible())
			{
				builder.Append(StringTable.DY());
			}
			else
			{
				string descriptionText = GetDescriptionText(); if (descriptionText != null)
				{
					builder.Append(StringTable.d()).Append(descriptionText);
				}
			}

			manager.Speech.A(builder.ToString(), interrupt);
		}

		private void AdjustDeckCount(bool increase)
		{
			// Reached only from Reset after its overlay null check. It compares the total deck
			// size rather than this card's count: at a limit such as total 60, a refused add
			// leaves 60 and the limit message is spoken.
			int beforeCount = GetTotalDeckQuantity();

			if (increase)
			{
				overlay.AddClicked();
			}
			else
			{
				overlay.RemoveClicked();
			}

			// The overlay silently refuses at the limits, so check rather than assume a change.
			if (GetTotalDeckQuantity() == beforeCount)
			{
				manager.Speech.A(
					increase ? StringTable.DZ() : StringTable.Dy(),
					true);
				return;
			}

			manager.Speech.A(
				string.Format(
					StringTable.Dz(),
					increase ? StringTable.da() : StringTable.dA(),
					GetDeckCount(GetStoredCard())),
				true);
		}

		// ----- Stacks area -----

		private void AdjustPackSelection(int delta)
		{
			List<ClickableCardStack> packs = GetPackStacks();
			if (packs.Count == 0)
			{
				return;
			}

			int newSelection = selectedPack + delta;
			// No wrapping at either end; an out-of-range step is ignored silently.
			if (newSelection < 0 || newSelection >= packs.Count)
			{
				return;
			}

			selectedPack = newSelection;
			// Selecting the UI button moves the game's own highlight to the chosen stack.
			FocusPack(packs[selectedPack]);
			AnnounceCurrentPack(true);
		}

		private void ActivateCurrentPack()
		{
			List<ClickableCardStack> stacks = GetPackStacks();
			if (selectedPack < 0 || selectedPack >= stacks.Count)
			{
				return;
			}

			UnityEngine.UI.Button button = null;
			try
			{
				button = stacks[selectedPack].GetClickableCardStackButton();
			}
			catch
			{
				// The stack can be torn down between reading and activating.
			}

			if (button == null)
			{
				return;
			}

			// After the click the drawer is hidden and focus returns to the card area. The
			// description cache is cleared because the shown card may now be a different version.
			button.onClick?.Invoke();

			CloseRarityDrawer();
			step = FocusArea.Card;
			descriptionCardId = null;
			AnnounceCurrentCard(true);
		}

		private void AnnounceCurrentPack(bool interrupt)
		{
			List<ClickableCardStack> packs = GetPackStacks();
			if (packs.Count == 0)
			{
				manager.Speech.A(StringTable.dB(), interrupt);
				return;
			}

			// Clamps a stale index into range: with 3 stacks, 5 becomes 2 and -1 becomes 0, before
			// the one-based position "3 of 3" is spoken.
			if (selectedPack < 0)
			{
				selectedPack = 0;
			}

			if (selectedPack >= packs.Count)
			{
				selectedPack = packs.Count - 1;
			}

			CardDatabase.DataAccess.ICardDataRow packCard = ((CardCountStackParts)packs[selectedPack]).StoredCard;

			string name = CardTextHelper.GetRarityWithVariant(packCard);
			if (name == null)
			{
				// Without a rarity label the one-based position names the stack, e.g. index 0 is
				// formatted with 1.
				name = string.Format(StringTable.db(), selectedPack + 1);
			}

			int copiesOwned = GetOwnedCount(packCard);
			int copiesInDeck = GetDeckCount(packCard);

			var builder = new StringBuilder(name);

			string set = CardTextHelper.GetSetLabel(packCard);
			if (!string.IsNullOrEmpty(set))
			{
				builder.Append(StringTable.d()).Append(set);
			}

			builder.Append(StringTable.d()).Append(copiesOwned).Append(StringTable.dC()).Append(copiesInDeck).Append(StringTable.DW());

			if (copiesOwned == 0)
			{
				builder.Append(StringTable.DX());
			}

			if (IsCurrentCard(packCard))
			{
				builder.Append(StringTable.BM());
			}

			builder.Append(StringTable.d()).Append(selectedPack + 1).Append(StringTable.dc()).Append(packs.Count);

			manager.Speech.A(builder.ToString(), interrupt);
		}

		// The stack that holds the card the overlay is showing, or the first one.
		private int GetCurrentCardStackIndex()
		{
			List<ClickableCardStack> packs = GetPackStacks();
			for (int i = 0; i < packs.Count; i++)
			{
				// Card IDs are compared ignoring case; if no stack matches, the first stack is
				// chosen.
				if (IsCurrentCard(((CardCountStackParts)packs[i]).StoredCard))
				{
					return i;
				}
			}
			return 0;
		}

		private RarityDrawerParts GetRarityDrawer()
		{
			if (overlay == null || rarityDrawerPartsField == null)
			{
				return null;
			}

			try
			{
				// A reflection failure is reported as no drawer, which makes every stack operation
				// a no-op.
				return rarityDrawerPartsField.GetValue(overlay) as RarityDrawerParts;
			}
			catch
			{
				return null;
			}
		}

		private List<ClickableCardStack> GetPackStacks()
		{
			var stacks = new List<ClickableCardStack>();
			RarityDrawerParts drawer = GetRarityDrawer();
			if (drawer == null)
			{
				return stacks;
			}

			try
			{
				IList items = clickableCardStacksField?.GetValue(drawer) as IList;
				if (items == null)
				{
					return stacks;
				}

				int count = items.Count;
				// The count is capped by the drawer's version limit when that field holds an int:
				// 6 items with a limit of 3 check only the first 3.
				object maxVersion = maxVersionNumField?.GetValue(drawer);
				if (maxVersion is int maxVersionNum)
				{
					count = Mathf.Min(maxVersionNum, items.Count);
				}

				for (int i = 0; i < count; i++)
				{
					ClickableCardStack stack = items[i] as ClickableCardStack;
					// Null, inactive and cardless stacks are skipped, so list indices can differ
					// from the drawer's own.
					if (stack != null && stack.gameObject.activeSelf && ((CardCountStackParts)stack).StoredCard != null)
					{
						stacks.Add(stack);
					}
				}
			}
			catch { }

			return stacks;
		}

		private void FocusPack(ClickableCardStack stack)
		{
			try
			{
				UnityEngine.UI.Button button = stack.GetClickableCardStackButton();
				if (button != null)
				{
					button.Select();
				}
			}
			catch { }
		}

		private void OpenRarityDrawer()
		{
			try
			{
				GetRarityDrawer()?.ShowRarityDrawer();
			}
			catch { }
		}

		private void CloseRarityDrawer()
		{
			try
			{
				GetRarityDrawer()?.HideRarityDrawer();
			}
			catch { }
		}

		private bool IsCurrentCard(CardDatabase.DataAccess.ICardDataRow card)
		{
			CardDatabase.DataAccess.ICardDataRow storedCard = GetStoredCard();
			// False when either side is null, so with no shown card no stack is marked current.
			return card != null && storedCard != null &&
				string.Equals(card.CardID, storedCard.CardID, StringComparison.OrdinalIgnoreCase);
		}

		// ----- Details area -----

		private void MoveDetailSelection(int delta)
		{
			RefreshDescription();
			if (description.Count == 0)
			{
				return;
			}

			int newSelection = selectedDetail + delta;
			// No wrapping; Down past the last line is ignored.
			if (newSelection < 0 || newSelection >= description.Count)
			{
				return;
			}

			selectedDetail = newSelection;
			manager.Speech.A(description[selectedDetail], true);
		}

		// Up walks back through the lines and leaves the details from the first one.
		private void MoveDetailUp()
		{
			// From the first line, Up leaves Details for the previous area through MoveStep.
			if (selectedDetail > 0)
			{
				MoveDetailSelection(-1);
				return;
			}

			MoveStep(-1);
		}

		private void RefreshDescription()
		{
			string cardId = GetStoredCard()?.CardID;
			// The cache is reused only for the same non-null ID; a null ID always clears the
			// lines, which hides the Details area.
			if (cardId != null && cardId == descriptionCardId)
			{
				return;
			}

			description.Clear();
			descriptionCardId = cardId;
			if (cardId == null)
			{
				return;
			}

			CardDatabase.DataAccess.CardDataRow card =
				ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardId);
			if (card != null)
			{
				// Lines are built only when the database knows the card; otherwise the list stays
				// empty for this ID until the card changes.
				description.AddRange(CardTextHelper.GetDetailLines(card));
			}
		}

		// ----- Overlay state -----

		private CardDatabase.DataAccess.ICardDataRow GetStoredCard()
		{
			try
			{
				// A missing getter or a null overlay both end as null: the target exception from
				// Invoke is caught.
				return curCardGetter?.Invoke(overlay, null) as CardDatabase.DataAccess.ICardDataRow;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private ArchetypeDBCards GetOverlayArchetype()
		{
			try
			{
				return archetypeGetter?.Invoke(overlay, null) as ArchetypeDBCards;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private int GetDeckCount(CardDatabase.DataAccess.ICardDataRow storedCard)
		{
			if (storedCard == null)
			{
				return 0;
			}

			ArchetypeDBCards archetype = GetOverlayArchetype();
			try
			{
				// Every count helper returns 0 on any failure, so a zero can also mean the value
				// was unavailable.
				return archetype != null ? archetype.TotalDeckQuantityForSpecificCard(storedCard.CardID) : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private int GetOwnedCount(CardDatabase.DataAccess.ICardDataRow storedCard)
		{
			if (storedCard == null)
			{
				return 0;
			}

			ArchetypeDBCards archetype = GetOverlayArchetype();
			try
			{
				return archetype != null ? archetype.TotalOwnedQuantityForSpecificCard(storedCard.CardID) : 0;
			}
			catch (Exception)
			{
				return 0;
			}

		}

		private int GetPackCount()
		{
			ArchetypeDBCards archetype = GetOverlayArchetype();
			try
			{
				return archetype != null ? archetype.TotalOwnedQuantity() : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private int GetTotalDeckQuantity()
		{
			ArchetypeDBCards archetype = GetOverlayArchetype();
			try
			{
				return archetype != null ? archetype.TotalDeckQuantity() : 0;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		// ----- Game access -----

		private static readonly System.Reflection.MethodInfo curCardGetter =
			AccessTools.PropertyGetter(typeof(BigCardOverlayController), StringTable.dD());

		/// <summary>
		/// Resolved once when the class is initialised; AccessTools gives null for a missing
		/// member, and every use checks for null, so a missing member disables its feature instead
		/// of throwing.
		/// </summary>
		private static readonly System.Reflection.MethodInfo archetypeGetter =
			AccessTools.PropertyGetter(typeof(BigCardOverlayController), StringTable.dd());

		private static readonly System.Reflection.FieldInfo rarityDrawerPartsField =
			AccessTools.Field(typeof(AddCardOverlayManager), StringTable.dE());

		private static readonly System.Reflection.FieldInfo clickableCardStacksField =
			AccessTools.Field(typeof(RarityDrawerParts), StringTable.de());

		private static readonly System.Reflection.FieldInfo maxVersionNumField =
			AccessTools.Field(typeof(RarityDrawerParts), StringTable.dF());

		private static readonly System.Reflection.FieldInfo addCardPurchasePartsField =
			AccessTools.Field(typeof(AddCardOverlayManager), StringTable.df());

		private static readonly System.Reflection.FieldInfo addCardTitleTextField =
			AccessTools.Field(typeof(AddCardOverlayManager), StringTable.dG());

		private static readonly System.Reflection.FieldInfo addCardActionTextField =
			AccessTools.Field(typeof(AddCardOverlayManager), StringTable.dg());

		private static readonly System.Reflection.FieldInfo addCardDescriptionGroupField =
			AccessTools.Field(typeof(AddCardOverlayManager), StringTable.dH());
	}
}
