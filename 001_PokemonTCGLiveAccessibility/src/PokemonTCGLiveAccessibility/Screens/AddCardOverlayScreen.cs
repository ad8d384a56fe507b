/*
 * Gives the deck editor's add-card overlay a keyboard and speech interface. Harmony postfixes on
 * the overlay manager's Setup and OnDeActivate bind and unbind one shared handler instance with
 * the screen router. While the handler is active, Tick reads keys each frame. Up and down walk a
 * section list that is rebuilt from what the overlay currently shows. Left and right flip cards or
 * step through versions, plus and minus change the deck count, Enter activates and Escape closes.
 * Private overlay state is read by reflection, and failed reads become null, zero or empty lists
 * instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using CardDatabase.DataAccess;
using HarmonyLib;
using MatchLogic;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Localization;
using TPCI.Rainier.Features.DeckEditor;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Browse the picked card's image, then +/- its quantity in a deck.
    internal sealed class AddCardOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// Sections() decides which of these are offered for the current card and in what order,
        /// and up/down navigation follows that list.
        /// </summary>
        private enum Section { Card, Craft, Versions, Details }

        /// <summary>
        /// The static Harmony postfixes reach the handler through this field, which each
        /// constructor call overwrites.
        /// </summary>
        private static AddCardOverlayScreen _instance;

        private readonly ScreenRouter _router;
        /// <summary>
        /// Both getters are resolved once and then invoked on whichever overlay is current in
        /// SelectedCard and SelectedStack.
        /// </summary>
        private static readonly MethodInfo CardGetter =
            AccessTools.PropertyGetter(typeof(BigCardOverlayController), nameof(BigCardOverlayController.SelectedCard));
        private static readonly MethodInfo StackGetter =
            AccessTools.PropertyGetter(typeof(BigCardOverlayController), nameof(BigCardOverlayController.SelectedStack));

        /// <summary>
        /// If a field name does not resolve, its FieldInfo is null, the null-conditional reads
        /// below yield null, and the feature that depends on it drops out without an error.
        /// </summary>
        private static readonly FieldInfo RarityDrawerField = AccessTools.Field(typeof(AddCardOverlayManager), "rarityDrawerParts");
        private static readonly FieldInfo RarityInstancesField = AccessTools.Field(typeof(RarityDrawerParts), "_cardRarityInstances");
        private static readonly FieldInfo RarityNumActiveField = AccessTools.Field(typeof(RarityDrawerParts), "_numActiveInstances");
        private static readonly FieldInfo PurchasePartsField = AccessTools.Field(typeof(AddCardOverlayManager), "addCardPurchaseParts");
        private static readonly FieldInfo RarityCountTextField = AccessTools.Field(typeof(AddCardOverlayManager), "rarityCountText");
        private static readonly FieldInfo RarityCountLabelField = AccessTools.Field(typeof(AddCardOverlayManager), "rarityCountLabel");
        private static readonly FieldInfo UncraftableField = AccessTools.Field(typeof(AddCardOverlayManager), "uncraftableIndicator");

        /// <summary>
        /// Setup_Postfix sets this and deactivation clears it; Tick treats null as the overlay
        /// having gone away.
        /// </summary>
        private TPCI.Rainier.Features.DeckEditor.AddCardOverlayManager _overlay;  // the live native overlay
        /// <summary>
        /// True between Setup and OnDeActivate, which lets Setup_Postfix tell a first open from a
        /// re-pick while the overlay is already open.
        /// </summary>
        private bool _active;

        private Section _section;
        /// <summary>
        /// Index into VersionStacks(); AnnounceVersion clamps it into range before using it.
        /// </summary>
        private int _verIndex;             // position within the version selector when browsing versions
        private int _lineIndex;            // position within the detail lines
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// The card ID that _lines was built for; setting it to null forces EnsureLines to rebuild.
        /// </summary>
        private string _linesCardId;

        public static bool IsOpen => _instance != null && _instance._active;
        public string Name => "Card details";

        /// <summary>
        /// Constructing the handler registers it as the shared instance the patches use.
        /// </summary>
        public AddCardOverlayScreen(ScreenRouter router) { _router = router; _instance = this; }

        /// <summary>
        /// The constructor call stores the handler in _instance, so the object does not need to be
        /// kept here.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new AddCardOverlayScreen(router);

            var setup = AccessTools.Method(typeof(AddCardOverlayManager), "Setup", new[]
            {
                typeof(ArchetypeDBCards), typeof(ICardDataRow), typeof(AddCardOverlayManager.CardLocation),
                typeof(GameMode), typeof(AddCardOverlayManager.ArchetypeChangedDelegate)
            });
            // Setup is matched by its exact parameter list; if it cannot be found, the method
            // returns before OnDeActivate is patched too, so the screen never activates.
            if (setup == null) { Log.Error("AddCardOverlayScreen: could not resolve AddCardOverlayManager.Setup"); return; }
            // Activate on Setup; if already active this is a re-pick: reset to the card and announce it.
            harmony.Patch(setup, postfix: new HarmonyMethod(AccessTools.Method(typeof(AddCardOverlayScreen), nameof(Setup_Postfix))));

            var deactivate = AccessTools.Method(typeof(AddCardOverlayManager), nameof(AddCardOverlayManager.OnDeActivate));
            if (deactivate != null)
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(AddCardOverlayScreen), nameof(Deactivate_Postfix))));

            Log.Info("AddCardOverlayScreen installed");
        }

        /// <summary>
        /// Runs after every Setup. The first Setup hands the handler to the router. A later Setup
        /// while active is a re-pick, so state is reset and the new card is announced with
        /// interruption.
        /// </summary>
        private static void Setup_Postfix(AddCardOverlayManager __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            if (!_instance._active) { _instance._active = true; _instance._router.Activate(_instance); }
            else { _instance.ResetToCard(); _instance.AnnounceCard(true); }
        }

        /// <summary>
        /// Ignores deactivation of a different manager or a repeat call, so a stray call cannot
        /// tear down the screen bound to the current overlay.
        /// </summary>
        private static void Deactivate_Postfix(AddCardOverlayManager __instance)
        {
            if (_instance == null || _instance._overlay != __instance || !_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._overlay = null;
        }

        /// <summary>
        /// The screen name interrupts, and the card description is queued without interrupting so
        /// it follows the name.
        /// </summary>
        public void OnEnter()
        {
            ResetToCard();
            _router.Speech.Say(Name, true);
            AnnounceCard(false);
        }

        public void OnResume()
        {
            ResetToCard();
            // The craft screen's flag is cleared as soon as it is read, so "Exchanged" is spoken
            // only once per exchange.
            if (CraftCardOverlayScreen.JustCrafted)
            {
                CraftCardOverlayScreen.JustCrafted = false;
                _router.Speech.Say("Exchanged", true);
                AnnounceCard(false);
            }
            else
            {
                AnnounceCard(true);
            }
        }

        public void OnExit() { }

        public void RespeakAll() { AnnounceCard(false); }

        /// <summary>
        /// Section, card ID and deck quantity are joined, so the signature changes whenever any of
        /// them does, for example when the deck count goes from 1 to 2.
        /// </summary>
        public string StateSignature()
        {
            if (_overlay == null) return "CardDetail|dead";
            var cd = SelectedCard();
            return $"CardDetail|{_section}|{cd?.CardID}|{DeckQty(cd)}";
        }

        public void Tick()
        {
            // A null overlay means the screen is gone, so the handler drops itself from the
            // router.
            if (_overlay == null) { _active = false; _router.Deactivate(this); return; }
            // Keys are ignored while the game window is unfocused.
            if (!Application.isFocused) return;

            // Each handled key returns at once, so at most one action runs per frame, checked in
            // this order.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace)) { _overlay.CloseAddCardOverlay(); return; }

            // +/- change the card's deck count from any section
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) || Input.GetKeyDown(KeyCode.Plus)) { Adjust(true); return; }
            // Equals, KeypadPlus and Plus all add a copy; Minus and KeypadMinus remove one.
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) { Adjust(false); return; }

            // down/up: section → section (Details: line by line); left/right move inside (Card: flip, Versions: version)
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // In Details, down steps through lines, and up on the first line leaves for the
                // previous section.
                if (_section == Section.Details) StepLine(1);
                else MoveSection(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (_section == Section.Details) DetailUp();
                else MoveSection(-1);
                return;
            }
            // Left and right do nothing in Details, and MoveWithin also ignores them in Craft.
            if (Input.GetKeyDown(KeyCode.RightArrow)) { if (_section != Section.Details) MoveWithin(1);  return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow))  { if (_section != Section.Details) MoveWithin(-1); return; }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Activate();
        }

        // ---- sections ----

        private void ResetToCard()
        {
            HideVersions();
            _section = Section.Card;
            _verIndex = 0;
            _lineIndex = 0;
            _linesCardId = null;
        }

        /// <summary>
        /// Rebuilt on every call from live overlay state. A card with a single version gets no
        /// Versions section, and Details appears only if detail lines exist. Calling EnsureLines
        /// here also refreshes that cache.
        /// </summary>
        private List<Section> Sections()
        {
            // rails: card image · exchange · versions · details
            var list = new List<Section> { Section.Card };
            if (IsCraftable()) list.Add(Section.Craft);
            if (VersionStacks().Count > 1) list.Add(Section.Versions);
            EnsureLines();
            if (_lines.Count > 0) list.Add(Section.Details);
            return list;
        }

        /// <summary>
        /// A section that has vanished, such as Craft, gives IndexOf -1 and counts as Card. For
        /// example, with [Card, Versions, Details] and Versions current, dir -1 moves to Card. At
        /// either end nothing moves and nothing is spoken.
        /// </summary>
        private void MoveSection(int dir)
        {
            var list = Sections();
            int i = list.IndexOf(_section);
            if (i < 0) i = 0;
            int target = i + dir;
            if (target < 0 || target >= list.Count) return;

            // The drawer opened for Versions is hidden when that section is left.
            if (_section == Section.Versions) HideVersions();
            _section = list[target];
            EnterSection();
        }

        private void EnterSection()
        {
            switch (_section)
            {
                case Section.Card:
                    AnnounceCard(true);
                    break;
                case Section.Craft:
                    _router.Speech.Say(CraftLabel(), true);
                    break;
                // The drawer is shown before the index is read, and the index starts at the
                // version that is currently selected.
                case Section.Versions:
                    ShowVersions();
                    _verIndex = CurrentVersionIndex();
                    _router.Speech.Say("Versions", true);
                    AnnounceVersion(false);
                    break;
                // Details always restarts at the first line; the heading interrupts and the first
                // line is queued after it.
                case Section.Details:
                    EnsureLines();
                    _lineIndex = 0;
                    _router.Speech.Say("Details", true);
                    if (_lines.Count > 0) _router.Speech.Say(_lines[0], false);
                    break;
            }
        }

        // left/right within the current section
        private void MoveWithin(int dir)
        {
            switch (_section)
            {
                case Section.Card: Flip(dir); break;
                case Section.Versions: StepVersion(dir); break;
            }
        }

        // activate the current item (enter)
        private void Activate()
        {
            if (_section == Section.Versions) { ChooseVersion(); return; }
            if (_section == Section.Craft) { OpenCraft(); return; }
            _overlay?.CloseAddCardOverlay();
        }

        // the exchange button is found above the purchase parts
        private Button ExchangeButton()
        {
            if (_overlay == null) return null;
            try
            {
                var parts = PurchasePartsField?.GetValue(_overlay) as AddCardPurchaseParts;
                if (parts != null && parts != null)
                    return parts.GetComponentInParent<Button>(true);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The purchase parts being active in the hierarchy is enough. Otherwise, or if reading
        /// them throws, an active and enabled exchange button counts as craftable.
        /// </summary>
        private bool IsCraftable()
        {
            if (_overlay == null) return false;
            try
            {
                var parts = PurchasePartsField?.GetValue(_overlay) as AddCardPurchaseParts;
                if (parts != null && parts != null && parts.gameObject.activeInHierarchy) return true;
            }
            catch { }
            var b = ExchangeButton();
            return b != null && b.isActiveAndEnabled;
        }

        /// <summary>
        /// For example, availability "2 versions available" gives "Exchange, 2 versions available",
        /// followed by ", unavailable" when the button is not interactable.
        /// </summary>
        private string CraftLabel()
        {
            string availability = AvailabilityText();                       // e.g. "2 versions available"
            string label = string.IsNullOrEmpty(availability) ? "Exchange" : "Exchange, " + availability;
            var b = ExchangeButton();
            if (b != null && !b.IsInteractable()) label += ", unavailable";
            return label;
        }

        private void OpenCraft()
        {
            if (_overlay == null) return;
            // Uses the overlay's own purchase action, and any exception is ignored.
            try { _overlay.PurchaseCardButtonActions(); } catch { }
        }

        // e.g. "2 versions available" from the rarity count text + label
        private string AvailabilityText()
        {
            if (_overlay == null) return null;
            try
            {
                string count = (RarityCountTextField?.GetValue(_overlay) as LocText)?.CurrentText;
                string label = (RarityCountLabelField?.GetValue(_overlay) as LocText)?.CurrentText;
                // Joined with a space and trimmed: if both texts are null the result is empty and
                // null is returned; if only one exists it stands alone.
                string t = (count + " " + label).Trim();
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
            catch { return null; }
        }

        // e.g. "Already owned the maximum" when the uncraftable card panel is showing
        private string UncraftableReason()
        {
            if (_overlay == null) return null;
            try
            {
                var panel = UncraftableField?.GetValue(_overlay) as AnimatedSetActive;
                if (panel == null || !panel.currentlyVisible) return null;
                var parts = new List<string>();
                foreach (var t in panel.GetComponentsInChildren<TMP_Text>(false))
                    if (!string.IsNullOrWhiteSpace(t.text)) parts.Add(t.text.Trim());
                return parts.Count == 0 ? "cannot be crafted" : string.Join(", ", parts);
            }
            catch { return null; }
        }

        private void Flip(int dir)
        {
            if (_overlay == null) return;
            if (dir > 0) _overlay.NextClicked(); else _overlay.PrevClicked();
            // Rechecked after the click so nothing is announced if the overlay was deactivated
            // during it.
            if (!_active || _overlay == null) return;
            ResetToCard();
            AnnounceCard(true);
        }

        /// <summary>
        /// Builds name, rarity, set, deck count and ownership, then exchangeability or the lock
        /// reason. The name falls back to the raw card ID when the database lookup fails, and
        /// rarity comes from the selected row before the database card.
        /// </summary>
        private void AnnounceCard(bool interrupt)
        {
            var cardData = SelectedCard();
            if (cardData == null) { _router.Speech.Say(Name, interrupt); return; }

            var card = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(cardData.CardID);
            string name = card != null ? CardText.NameWithType(card) : cardData.CardID;   // e.g. "Lunatone (Psychic, Basic Pokémon)"
            string rarity = CardText.RarityWithVariant(cardData) ?? CardText.RarityWithVariant(card);
            int deck = DeckQty(cardData);
            int owned = Owned(cardData);

            var sb = new StringBuilder(name);
            if (!string.IsNullOrEmpty(rarity)) sb.Append(", ").Append(rarity);
            string set = CardText.SetName(cardData);
            if (!string.IsNullOrEmpty(set)) sb.Append(", ").Append(set);
            sb.Append(", ").Append(deck).Append(" in deck");
            if (owned > 0) sb.Append(", ").Append(owned).Append(" owned");
            else
            {
                sb.Append(", not owned");
                int anyVersion = TotalOwnedAllVersions();
                if (anyVersion > 0) sb.Append(", ").Append(anyVersion).Append(" owned in other versions");
            }
            if (IsCraftable())
            {
                sb.Append(", exchangeable");
            }
            else
            {
                string locked = UncraftableReason();   // "Already owned the maximum" …
                if (locked != null) sb.Append(", ").Append(locked);
            }
            _router.Speech.Say(sb.ToString(), interrupt);
        }

        /// <summary>
        /// The total across all versions is compared before and after the click, so an unchanged
        /// total is reported as "Can't add more" or "None in deck". On a change, the count spoken
        /// is that of the selected version only, for example a total of 3 going to 4 with "Added, 2
        /// in deck".
        /// </summary>
        private void Adjust(bool add)
        {
            int before = TotalDeckQty();
            if (add) _overlay.AddClicked(); else _overlay.RemoveClicked();
            if (TotalDeckQty() == before) { _router.Speech.Say(add ? "Can't add more" : "None in deck", true); return; }
            _router.Speech.Say($"{(add ? "Added" : "Removed")}, {DeckQty(SelectedCard())} in deck", true);
        }

        // ---- versions ----

        private void StepVersion(int dir)
        {
            var stacks = VersionStacks();
            if (stacks.Count == 0) return;
            int target = _verIndex + dir;
            if (target < 0 || target >= stacks.Count) return;
            _verIndex = target;
            SelectVersionVisual(stacks[_verIndex]);
            AnnounceVersion(true);
        }

        // click the highlighted version, then return to the card
        private void ChooseVersion()
        {
            var stacks = VersionStacks();
            if (_verIndex < 0 || _verIndex >= stacks.Count) return;
            Button button = null;
            try { button = stacks[_verIndex].GetClickableCardStackButton(); } catch { }
            if (button == null) return;
            button.onClick?.Invoke();
            HideVersions();
            _section = Section.Card;
            _linesCardId = null;
            AnnounceCard(true);
        }

        /// <summary>
        /// The index is clamped first. The label falls back to the 1-based "version N", giving
        /// output such as "version 2, 0 owned, 1 in deck, not owned, selected, 2 of 3".
        /// </summary>
        private void AnnounceVersion(bool interrupt)
        {
            var stacks = VersionStacks();
            if (stacks.Count == 0) { _router.Speech.Say("No versions", interrupt); return; }
            if (_verIndex < 0) _verIndex = 0;
            if (_verIndex >= stacks.Count) _verIndex = stacks.Count - 1;

            var card = stacks[_verIndex].StoredCard;
            string label = CardText.RarityWithVariant(card) ?? $"version {_verIndex + 1}";
            int owned = Owned(card);
            int deck = DeckQty(card);

            var sb = new StringBuilder(label);
            string set = CardText.SetName(card);
            if (!string.IsNullOrEmpty(set)) sb.Append(", ").Append(set);
            sb.Append(", ").Append(owned).Append(" owned, ").Append(deck).Append(" in deck");
            if (owned == 0) sb.Append(", not owned");
            if (IsSelectedVersion(card)) sb.Append(", selected");
            sb.Append(", ").Append(_verIndex + 1).Append(" of ").Append(stacks.Count);
            _router.Speech.Say(sb.ToString(), interrupt);
        }

        /// <summary>
        /// Returns the first stack whose card matches the selected card, or 0 when none matches.
        /// </summary>
        private int CurrentVersionIndex()
        {
            var stacks = VersionStacks();
            for (int i = 0; i < stacks.Count; i++)
                if (IsSelectedVersion(stacks[i].StoredCard)) return i;
            return 0;
        }

        private RarityDrawerParts RarityDrawer()
        {
            if (_overlay == null || RarityDrawerField == null) return null;
            try { return RarityDrawerField.GetValue(_overlay) as RarityDrawerParts; } catch { return null; }
        }

        // the part's internal list holds every overlay slot (mostly empty); only the
        // first _numActiveInstances are actually shown as version stacks
        private List<ClickableCardStack> VersionStacks()
        {
            var result = new List<ClickableCardStack>();
            var d = RarityDrawer();
            if (d == null) return result;
            try
            {
                if (!(RarityInstancesField?.GetValue(d) is IList items)) return result;
                int count = items.Count;
                if (RarityNumActiveField?.GetValue(d) is int active)
                    count = Mathf.Min(active, items.Count);
                for (int i = 0; i < count; i++)
                    if (items[i] is ClickableCardStack cs && cs != null && cs.gameObject.activeSelf && cs.StoredCard != null) result.Add(cs);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Only moves the highlight; nothing is chosen until ChooseVersion runs.
        /// </summary>
        private void SelectVersionVisual(ClickableCardStack cs)
        {
            try
            {
                var b = cs.GetClickableCardStackButton();
                if (b != null) b.Select();
            }
            catch { }
        }

        /// <summary>
        /// Drawer failures are ignored, so navigation continues even if the drawer cannot be
        /// toggled.
        /// </summary>
        private void ShowVersions() { try { RarityDrawer()?.ShowRarityDrawer(); } catch { } }
        private void HideVersions() { try { RarityDrawer()?.HideRarityDrawer(); } catch { } }

        /// <summary>
        /// Card IDs are compared case-insensitively, and null on either side means not selected.
        /// </summary>
        private bool IsSelectedVersion(ICardDataRow card)
        {
            var sel = SelectedCard();
            return card != null && sel != null && string.Equals(card.CardID, sel.CardID, StringComparison.OrdinalIgnoreCase);
        }

        // ---- details read: one logically joined line at a time ----

        private void StepLine(int dir)
        {
            EnsureLines();
            if (_lines.Count == 0) return;
            int target = _lineIndex + dir;
            if (target < 0 || target >= _lines.Count) return;
            _lineIndex = target;
            _router.Speech.Say(_lines[_lineIndex], true);
        }

        // up from the first line returns to the previous section
        private void DetailUp()
        {
            if (_lineIndex > 0) StepLine(-1);
            else MoveSection(-1);
        }

        /// <summary>
        /// Rebuilds only when the selected card ID changes. A null ID or a failed database lookup
        /// leaves the list empty, and Sections() then omits Details.
        /// </summary>
        private void EnsureLines()
        {
            var id = SelectedCard()?.CardID;
            if (id != null && id == _linesCardId) return;
            _lines.Clear();
            _linesCardId = id;
            if (id == null) return;
            var card = ManagerSingleton<CardDatabaseManager>.instance.TryGetCardFromDatabase(id);
            if (card != null) _lines.AddRange(CardText.DetailLines(card));
        }

        // ---- data ----

        private ICardDataRow SelectedCard() { try { return CardGetter?.Invoke(_overlay, null) as ICardDataRow; } catch { return null; } }
        private ArchetypeDBCards SelectedStack() { try { return StackGetter?.Invoke(_overlay, null) as ArchetypeDBCards; } catch { return null; } }

        /// <summary>
        /// Counts copies of this exact card ID within the selected stack, and gives 0 for a null
        /// card, a missing stack or an error.
        /// </summary>
        private int DeckQty(ICardDataRow card)
        {
            if (card == null) return 0;
            var stack = SelectedStack();
            try { return stack?.TotalDeckQuantityForSpecificCard(card.CardID) ?? 0; } catch { return 0; }
        }

        /// <summary>
        /// Same lookup as DeckQty, but for owned copies.
        /// </summary>
        private int Owned(ICardDataRow card)
        {
            if (card == null) return 0;
            var stack = SelectedStack();
            try { return stack?.TotalOwnedQuantityForSpecificCard(card.CardID) ?? 0; } catch { return 0; }
        }

        /// <summary>
        /// Owned copies across the whole stack; AnnounceCard uses it only when the selected version
        /// is not owned.
        /// </summary>
        private int TotalOwnedAllVersions()
        {
            var stack = SelectedStack();
            try { return stack?.TotalOwnedQuantity() ?? 0; } catch { return 0; }
        }

        // total cards of this name across versions currently in the deck
        private int TotalDeckQty()
        {
            // Adjust uses this total to detect whether a click changed the deck; any failure reads
            // as 0.
            var stack = SelectedStack();
            try { return stack?.TotalDeckQuantity() ?? 0; } catch { return 0; }
        }
    }
}
