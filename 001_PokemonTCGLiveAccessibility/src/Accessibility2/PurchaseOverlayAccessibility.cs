/*
 * Speaks the card purchase overlay and drives it from the keyboard. Harmony postfixes on the
 * overlay's setup and deactivation share one static instance. Focus moves between up to three
 * sections, rebuilt on each move: the previewed card, the purchase button when it is available,
 * and the card's detail lines when there are any. The previewed card, owned count and purchase
 * label are read through cached reflection on every use, while detail lines are cached per card
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using CardDatabase.DataAccess;
using HarmonyLib;
using Localization2;
using UnityEngine;

namespace Accessibility2
{
    // Accessible navigation for the card purchase overlay (CardDexPurchaseCardOverlayManager).
    // The purchase button is looked up on every use instead of being kept from Setup.
    // Left/Right step the underlying card carousel via NextClicked/PrevClicked.
    internal sealed class PurchaseOverlayAccessibility : INamedTarget
    {
        private static PurchaseOverlayAccessibility instance;

        private readonly ScreenManager screenManager;

        private CardDexPurchaseCardOverlayManager overlay;

        private bool isActive;

        /// <summary>
        /// The section that Up, Down, Left, Right and Enter act on. ResetFocus returns it to Card.
        /// </summary>
        private PurchaseFocus focus;

        /// <summary>
        /// Position in detailLines; it only matters while focus is Details.
        /// </summary>
        private int detailIndex;

        /// <summary>
        /// The card ID that detailLines was built for. A null value makes EnsureDetailLines rebuild
        /// on its next call.
        /// </summary>
        private string detailCardId;

        private readonly List<string> detailLines = new List<string>();

        /// <summary>
        /// These handles may be null. The readers below check for that and return null or 0 instead
        /// of throwing.
        /// </summary>
        private static readonly MethodInfo previewedCardGetter = AccessTools.PropertyGetter(typeof(BigCardOverlayController), StringTable.dD());

        private static readonly MethodInfo cardQuantityGetter = AccessTools.PropertyGetter(typeof(BigCardOverlayController), StringTable.dd());

        private static readonly FieldInfo purchaseLabelField = AccessTools.Field(typeof(CardDexPurchaseCardOverlayManager), StringTable.df());

        public string Name => StringTable.DO();

        /// <summary>
        /// True between the Setup push and removal by Deactivate or Reset.
        /// </summary>
        public static bool IsOpen => instance != null && instance.isActive;

        public PurchaseOverlayAccessibility(ScreenManager router)
        {
            this.screenManager = router;
            instance = this;
        }

        public static void Patch(Harmony harmony, ScreenManager router)
        {
            new PurchaseOverlayAccessibility(router);

            // If the setup method is missing, the whole patch is abandoned with an error. A
            // missing deactivate method only skips that hook.
            var setup = AccessTools.Method(typeof(CardDexPurchaseCardOverlayManager), StringTable.Do(), new Type[] { typeof(ArchetypeDBCards) });
            if (setup == null)
            {
                FileLogger.LogError(StringTable.Ih());
                return;
            }
            harmony.Patch(setup, postfix: new HarmonyMethod(AccessTools.Method(typeof(PurchaseOverlayAccessibility), StringTable.Dp())));

            var deactivate = AccessTools.Method(typeof(CardDexPurchaseCardOverlayManager), StringTable.DQ());
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(PurchaseOverlayAccessibility), StringTable.Dq())));
            }

            FileLogger.Log(StringTable.II());
        }

        private static void Setup_Postfix(CardDexPurchaseCardOverlayManager __instance)
        {
            if (instance == null)
            {
                return;
            }

            instance.overlay = __instance;
            // The first Setup pushes this target. A later Setup while it is already pushed resets
            // focus and re-announces in place.
            if (!instance.isActive)
            {
                instance.isActive = true;
                instance.screenManager.Push(instance);
                return;
            }
            instance.ResetFocus();
            instance.Announce(true);
        }

        private static void Deactivate_Postfix(CardDexPurchaseCardOverlayManager __instance)
        {
            // Ignores deactivation of any overlay other than the tracked one, and repeat calls
            // once already inactive.
            if (instance == null || instance.overlay != __instance || !instance.isActive)
            {
                return;
            }
            instance.isActive = false;
            instance.screenManager.Remove(instance);
            instance.overlay = null;
        }

        public void Activate()
        {
            // The fixed name is spoken first, interrupting, and the card is queued after it.
            this.ResetFocus();
            this.screenManager.Speech.Speak(Name, true);
            this.Announce(false);
        }

        public void Focus()
        {
            this.ResetFocus();
            // The flag set by CardPurchaseNavigator is consumed here and cleared once. A fixed
            // phrase is spoken first and the card follows without interrupting.
            if (CardPurchaseNavigator.PendingPopupSuppress)
            {
                CardPurchaseNavigator.PendingPopupSuppress = false;
                this.screenManager.Speech.Speak(StringTable.Dr(), true);
                this.Announce(false);
                return;
            }
            this.Announce(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            this.Announce(false);
        }

        public string GetDescription()
        {
            if (this.overlay == null)
            {
                return StringTable.Ii();
            }

            ICardDataRow previewedCard = this.GetPreviewedCard();
            // Formats the focus, the previewed card ID (or null) and the owned count into a fixed
            // template.
            return string.Format(StringTable.IJ(), this.focus, previewedCard != null ? previewedCard.CardID : null, this.GetOwnedQuantity(previewedCard));
        }

        public void Reset()
        {
            // Removes itself once the overlay reference is cleared. Keys are tested in order and
            // each returns after acting, so one key is handled per call.
            if (this.overlay == null)
            {
                this.isActive = false;
                this.screenManager.Remove(this);
                return;
            }

            if (!Application.isFocused)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                this.overlay.ClosePurchaseCardOverlay();
                return;
            }
            // In Details, Down steps through the lines; elsewhere it moves to the next section. Up
            // in Details steps back a line, or leaves Details when already on the first line.
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (this.focus == PurchaseFocus.Details)
                {
                    this.MoveDetail(1);
                    return;
                }
                this.MoveSection(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (this.focus == PurchaseFocus.Details)
                {
                    this.MoveDetailBack();
                    return;
                }
                this.MoveSection(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // Left and Right do nothing outside the card section.
                if (this.focus == PurchaseFocus.Card)
                {
                    this.StepCard(1);
                }
                return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (this.focus == PurchaseFocus.Card)
                {
                    this.StepCard(-1);
                }
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                this.ActivateSection();
                return;
            }
        }

        private void ResetFocus()
        {
            this.focus = PurchaseFocus.Card;
            this.detailIndex = 0;
            this.detailCardId = null;
        }

        /// <summary>
        /// Card always comes first. Example: with the purchase button hidden and detail lines
        /// present, the list is [Card, Details], so Down from Card goes straight to Details.
        /// </summary>
        private List<PurchaseFocus> GetSections()
        {
            List<PurchaseFocus> sections = new List<PurchaseFocus>
            {
                PurchaseFocus.Card
            };
            if (this.IsPurchaseButtonAvailable())
            {
                sections.Add(PurchaseFocus.PurchaseButton);
            }
            this.EnsureDetailLines();
            if (this.detailLines.Count > 0)
            {
                sections.Add(PurchaseFocus.Details);
            }
            return sections;
        }

        private void MoveSection(int direction)
        {
            List<PurchaseFocus> sections = this.GetSections();
            int currentIndex = sections.IndexOf(this.focus);
            // If the focused section has dropped out of the list, such as a purchase button that
            // was just hidden, the move starts from Card. Moves past either end are ignored
            // without speaking.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }
            int targetIndex = currentIndex + direction;
            if (targetIndex < 0 || targetIndex >= sections.Count)
            {
                return;
            }
            this.focus = sections[targetIndex];
            this.AnnounceSection();
        }

        private void AnnounceSection()
        {
            switch (this.focus)
            {
                case PurchaseFocus.Card:
                    this.Announce(true);
                    break;
                case PurchaseFocus.PurchaseButton:
                    this.screenManager.Speech.Speak(this.BuildPurchaseButtonText(), true);
                    break;
                // Entering Details always starts at the first line, spoken after a fixed heading.
                case PurchaseFocus.Details:
                    this.EnsureDetailLines();
                    this.detailIndex = 0;
                    this.screenManager.Speech.Speak(StringTable.Dt(), true);
                    if (this.detailLines.Count > 0)
                    {
                        this.screenManager.Speech.Speak(this.detailLines[0], false);
                    }
                    break;
            }
        }

        private void ActivateSection()
        {
            if (this.focus == PurchaseFocus.PurchaseButton)
            {
                this.Purchase();
                return;
            }
            // Enter on any section other than the purchase button closes the overlay.
            this.overlay?.ClosePurchaseCardOverlay();
        }

        private void StepCard(int direction)
        {
            if (this.overlay == null)
            {
                return;
            }
            // The game's own next and previous handlers step the card. The manager is cast to
            // BigCardOverlayController to reach them.
            if (direction > 0)
            {
                ((BigCardOverlayController)this.overlay).NextClicked();
            }
            else
            {
                ((BigCardOverlayController)this.overlay).PrevClicked();
            }
            // Checked again after the game call, so nothing is announced if the overlay was
            // deactivated meanwhile. Otherwise focus returns to Card and the new card is spoken.
            if (this.isActive && this.overlay != null)
            {
                this.ResetFocus();
                this.Announce(true);
            }
        }

        /// <summary>
        /// Builds one line from several parts. The display name comes from the database, or is the
        /// raw card ID when there is no row. Rarity comes from the previewed row, or else from the
        /// database row. The set label follows, then an owned count or a fixed phrase for none,
        /// then a purchase hint when the button is available.
        /// </summary>
        private void Announce(bool interrupt)
        {
            ICardDataRow previewedCard = this.GetPreviewedCard();
            if (previewedCard == null)
            {
                this.screenManager.Speech.Speak(this.Name, interrupt);
                return;
            }
            CardDataRow databaseCard = CardDatabaseManager.instance?.TryGetCardFromDatabase(previewedCard.CardID);
            string cardName = (databaseCard != null) ? CardTextHelper.GetCardDisplayName(databaseCard) : previewedCard.CardID;
            string rarity = CardTextHelper.GetRarityWithVariant(previewedCard) ?? CardTextHelper.GetRarityWithVariant(databaseCard);
            int owned = this.GetOwnedQuantity(previewedCard);
            var announcement = new System.Text.StringBuilder(cardName);
            if (!string.IsNullOrEmpty(rarity))
            {
                announcement.Append(StringTable.d()).Append(rarity);
            }
            string setLabel = CardTextHelper.GetSetLabel(previewedCard);
            if (!string.IsNullOrEmpty(setLabel))
            {
                announcement.Append(StringTable.d()).Append(setLabel);
            }
            announcement.Append((owned > 0) ? string.Format(StringTable.Ij(), owned) : StringTable.DX());
            if (this.IsPurchaseButtonAvailable())
            {
                announcement.Append(StringTable.DY());
            }
            this.screenManager.Speech.Speak(announcement.ToString(), interrupt);
        }

        private Component GetPurchaseLabel()
        {
            if (this.overlay == null)
            {
                return null;
            }
            try
            {
                return purchaseLabelField?.GetValue(this.overlay) as Component;
            }
            catch
            {
                return null;
            }
        }

        private UnityEngine.UI.Button GetPurchaseButton()
        {
            Component label = this.GetPurchaseLabel();
            if (!(label != null))
            {
                return null;
            }
            return label.GetComponentInParent<UnityEngine.UI.Button>(true);
        }

        /// <summary>
        /// Available when the purchase label is active, or when the button found above it (inactive
        /// parents included) is active and enabled.
        /// </summary>
        private bool IsPurchaseButtonAvailable()
        {
            Component label = this.GetPurchaseLabel();
            if (label != null && label.gameObject.activeInHierarchy)
            {
                return true;
            }
            UnityEngine.UI.Button button = this.GetPurchaseButton();
            return button != null && button.isActiveAndEnabled;
        }

        private string BuildPurchaseButtonText()
        {
            // A fixed suffix is added when the button exists but is not interactable. A missing
            // button gives the plain text.
            string buttonText = StringTable.Du();
            UnityEngine.UI.Button button = this.GetPurchaseButton();
            if (button != null && !button.IsInteractable())
            {
                buttonText += StringTable.DV();
            }
            return buttonText;
        }

        private void Purchase()
        {
            if (this.overlay == null)
            {
                return;
            }
            // Any exception from the game's purchase action is swallowed.
            try
            {
                this.overlay.PurchaseCardButtonActions();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the lines only when the previewed card ID differs from detailCardId, and
        /// empties the cache when there is no previewed card. A database miss or exception leaves
        /// the list empty but still records the ID, so that card is not retried until ResetFocus
        /// clears it.
        /// </summary>
        private void EnsureDetailLines()
        {
            ICardDataRow previewedCard = this.GetPreviewedCard();
            if (previewedCard == null)
            {
                this.detailLines.Clear();
                this.detailCardId = null;
                return;
            }
            if (this.detailCardId == previewedCard.CardID)
            {
                return;
            }
            this.detailLines.Clear();
            try
            {
                CardDataRow databaseCard = CardDatabaseManager.instance?.TryGetCardFromDatabase(previewedCard.CardID);
                if (databaseCard != null)
                {
                    this.detailLines.AddRange(CardTextHelper.GetDetailLines(databaseCard));
                }
            }
            catch
            {
            }
            this.detailCardId = previewedCard.CardID;
        }

        private void MoveDetail(int direction)
        {
            this.EnsureDetailLines();
            if (this.detailLines.Count == 0)
            {
                return;
            }
            // Stops at either end without wrapping or speaking.
            int newIndex = this.detailIndex + direction;
            if (newIndex < 0 || newIndex >= this.detailLines.Count)
            {
                return;
            }
            this.detailIndex = newIndex;
            this.screenManager.Speech.Speak(this.detailLines[this.detailIndex], true);
        }

        private void MoveDetailBack()
        {
            if (this.detailIndex <= 0)
            {
                this.MoveSection(-1);
                return;
            }
            this.MoveDetail(-1);
        }

        private ICardDataRow GetPreviewedCard()
        {
            // Returns null when the getter is missing, the value is not an ICardDataRow, or the
            // call throws.
            if (this.overlay == null || previewedCardGetter == null)
            {
                return null;
            }
            try
            {
                return previewedCardGetter.Invoke(this.overlay, null) as ICardDataRow;
            }
            catch
            {
                return null;
            }
        }

        private int GetOwnedQuantity(ICardDataRow card)
        {
            // Total owned copies of this card ID from the archetype the overlay reports. Returns 0
            // when anything is missing or the read throws.
            if (this.overlay == null || card == null || cardQuantityGetter == null)
            {
                return 0;
            }
            try
            {
                ArchetypeDBCards archetypeDBCards = cardQuantityGetter.Invoke(this.overlay, null) as ArchetypeDBCards;
                if (archetypeDBCards != null)
                {
                    return archetypeDBCards.TotalOwnedQuantityForSpecificCard(card.CardID);
                }
            }
            catch
            {
            }
            return 0;
        }

        private enum PurchaseFocus
        {
            Card,

            PurchaseButton,

            Details
        }
    }
}
