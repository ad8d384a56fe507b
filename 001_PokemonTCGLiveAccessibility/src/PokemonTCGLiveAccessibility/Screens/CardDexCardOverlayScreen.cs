/*
 * Makes the card dex's single-card overlay keyboard-driven through three sections. The sections
 * are the card summary, an Exchange entry shown only when the card is exchangeable, and detail
 * lines shown only when the card database yields some. A postfix on Setup activates the handler,
 * or, if it is already active, resets to the card and re-announces. A postfix on OnDeActivate
 * releases the handler, but only for the overlay it is tracking. Tick reads keys straight from
 * Input, and the selected card, its stack and the purchase parts are read through reflected
 * members, with failures turned into null or zero. Detail lines are cached per card ID.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using CardDatabase.DataAccess;
using TPCI.Shared.Singletons;
using UnityEngine;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The card dex's single card overlay: the card, its exchange button and its
    /// detail lines. Left and right flip through the stack by calling the overlay's
    /// Prev/NextClicked directly.
    /// </summary>
    internal sealed class CardDexCardOverlayScreen : IScreenHandler
    {
        /// <summary>
        /// True while this handler is active with an overlay, readable by other screens.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._active;

        private enum Section { Card, Exchange, Details }

        /// <summary>
        /// Resolved once when the type loads; any of these may be null if the member is missing, so
        /// CardGetter and StackGetter are null-checked before use and PurchasePartsField is read
        /// through ?..
        /// </summary>
        private static readonly MethodInfo CardGetter =
            AccessTools.PropertyGetter(typeof(BigCardOverlayController), "SelectedCard");
        private static readonly MethodInfo StackGetter =
            AccessTools.PropertyGetter(typeof(BigCardOverlayController), "SelectedStack");
        private static readonly FieldInfo PurchasePartsField =
            AccessTools.Field(typeof(CardDexPurchaseCardOverlayManager), "addCardPurchaseParts");
        private static readonly FieldInfo CountTextField =
            AccessTools.Field(typeof(CardDexPurchaseCardOverlayManager), "countText");

        private static CardDexCardOverlayScreen _instance;
        private readonly ScreenRouter _router;

        private CardDexPurchaseCardOverlayManager _overlay;
        private bool _active;
        /// <summary>
        /// The section with focus; ResetToCard always puts it back to Card.
        /// </summary>
        private Section _section = Section.Card;
        private int _lineIndex;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// The card ID that _lines was built for; null forces EnsureLines to rebuild on its next
        /// call.
        /// </summary>
        private string _linesCardId;

        public string Name => "Card details";

        public CardDexCardOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new CardDexCardOverlayScreen(router);
            var setup = AccessTools.Method(typeof(CardDexPurchaseCardOverlayManager), "Setup",
                new[] { typeof(ArchetypeDBCards) });
            if (setup == null)
            {
                Log.Error("CardDexCardOverlayScreen: could not resolve CardDexPurchaseCardOverlayManager.Setup");
                return;
            }
            harmony.Patch(setup, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(CardDexCardOverlayScreen), nameof(Setup_Postfix))));
            var deact = AccessTools.Method(typeof(CardDexPurchaseCardOverlayManager), "OnDeActivate");
            // Patched only when found, and its absence is not logged, unlike Setup.
            if (deact != null)
                harmony.Patch(deact, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(CardDexCardOverlayScreen), nameof(Deactivate_Postfix))));
            Log.Info("CardDexCardOverlayScreen installed");
        }

        private static void Setup_Postfix(CardDexPurchaseCardOverlayManager __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else
            {
                _instance.ResetToCard();
                _instance.AnnounceCard(interrupt: true);
            }
        }

        private static void Deactivate_Postfix(CardDexPurchaseCardOverlayManager __instance)
        {
            // Ignores deactivation of any overlay instance other than the tracked one, and repeat
            // calls once the handler is inactive.
            if (_instance == null || _instance._overlay != __instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._overlay = null;
        }

        public void OnEnter()
        {
            ResetToCard();
            _router.Speech.Say(Name, interrupt: true);
            AnnounceCard(interrupt: false);
        }

        public void OnResume()
        {
            ResetToCard();
            // The static flag is cleared here, so "Exchanged" is spoken only on this resume, with
            // the card summary queued after it.
            if (CraftCardOverlayScreen.JustCrafted)
            {
                CraftCardOverlayScreen.JustCrafted = false;
                _router.Speech.Say("Exchanged", interrupt: true);
                AnnounceCard(interrupt: false);
                return;
            }
            AnnounceCard(interrupt: true);
        }

        public void OnExit() { }

        public void RespeakAll() => AnnounceCard(interrupt: false);

        public string StateSignature()
        {
            if (_overlay == null) return "CardDexDetail|dead";
            var card = SelectedCard();
            // Includes the owned count, so the signature changes when an exchange changes the
            // quantity held.
            return $"CardDexDetail|{_section}|{card?.CardID}|{Owned(card)}";
        }

        public void Tick()
        {
            // _overlay becomes null through Deactivate_Postfix; this also releases the handler if
            // it ever ticks without an overlay.
            if (_overlay == null) { _active = false; _router.Deactivate(this); return; }
            if (!Application.isFocused) return;

            // Only one key is handled per frame, because each branch returns.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                _overlay.ClosePurchaseCardOverlay();
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Details is always the last section, so Down inside it only steps lines and stops
                // at the last one.
                if (_section == Section.Details) StepLine(+1);
                else MoveSection(+1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (_section == Section.Details) DetailUp();
                else MoveSection(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // Left and Right are ignored outside the Card section.
                if (_section == Section.Card) Flip(+1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (_section == Section.Card) Flip(-1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Activate();
                return;
            }
        }

        private void ResetToCard()
        {
            _section = Section.Card;
            _lineIndex = 0;
            _linesCardId = null;
        }

        /// <summary>
        /// The order is always Card, then Exchange if exchangeable, then Details if there are
        /// lines. For example, a card that cannot be exchanged but has lines gives [Card, Details],
        /// so Down from Card goes straight to Details.
        /// </summary>
        private List<Section> Sections()
        {
            var list = new List<Section> { Section.Card };
            if (IsExchangeable()) list.Add(Section.Exchange);
            EnsureLines();
            if (_lines.Count > 0) list.Add(Section.Details);
            return list;
        }

        private void MoveSection(int dir)
        {
            var sections = Sections();
            int i = sections.IndexOf(_section);
            // If the current section is no longer offered, for example because Exchange
            // disappeared, it is treated as Card.
            if (i < 0) i = 0;
            int next = i + dir;
            // Stops at either end without wrapping and without speaking.
            if (next < 0 || next >= sections.Count) return;
            _section = sections[next];
            EnterSection();
        }

        private void EnterSection()
        {
            switch (_section)
            {
                case Section.Card:
                    AnnounceCard(interrupt: true);
                    break;
                case Section.Exchange:
                    _router.Speech.Say(ExchangeLabel(), interrupt: true);
                    break;
                case Section.Details:
                    EnsureLines();
                    // Entering Details always starts again at the first line.
                    _lineIndex = 0;
                    _router.Speech.Say("Details", interrupt: true);
                    if (_lines.Count > 0) _router.Speech.Say(_lines[0], interrupt: false);
                    break;
            }
        }

        private void Activate()
        {
            if (_section == Section.Exchange)
            {
                OpenExchange();
                return;
            }
            // Enter on Card or Details closes the overlay; only Exchange does something else.
            _overlay?.ClosePurchaseCardOverlay();
        }

        private void Flip(int dir)
        {
            if (_overlay == null) return;
            if (dir > 0) _overlay.NextClicked(); else _overlay.PrevClicked();
            // If the flip left the handler inactive or cleared the overlay, nothing more is reset
            // or announced.
            if (!_active || _overlay == null) return;
            ResetToCard();
            AnnounceCard(interrupt: true);
        }

        private void AnnounceCard(bool interrupt)
        {
            var card = SelectedCard();
            // With no readable card, only the screen name is spoken.
            if (card == null) { _router.Speech.Say(Name, interrupt); return; }

            var data = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(card.CardID);
            // Falls back to the raw card ID when the database lookup returns nothing.
            string name = data != null ? CardText.NameWithType(data) : card.CardID;
            // Rarity comes from the card row first and from the database row only when that is
            // null.
            string rarity = CardText.RarityWithVariant(card) ?? CardText.RarityWithVariant(data);
            int owned = Owned(card);

            var sb = new StringBuilder(name);
            if (!string.IsNullOrEmpty(rarity)) sb.Append(", ").Append(rarity);
            string set = CardText.SetName(card);
            if (!string.IsNullOrEmpty(set)) sb.Append(", ").Append(set);
            // For example, an owned count of 2 appends ", 2 owned", and 0 appends ", not owned".
            sb.Append(owned > 0 ? $", {owned} owned" : ", not owned");
            if (IsExchangeable()) sb.Append(", exchangeable");

            _router.Speech.Say(sb.ToString(), interrupt);
        }

        private Component PurchaseParts()
        {
            if (_overlay == null) return null;
            // A private field read by reflection; a missing field, a non-Component value or an
            // exception all yield null.
            try { return PurchasePartsField?.GetValue(_overlay) as Component; }
            catch { return null; }
        }

        private UnityEngine.UI.Button ExchangeButton()
        {
            var parts = PurchaseParts();
            // Passing true lets the search find a Button on an inactive parent.
            return parts != null ? parts.GetComponentInParent<UnityEngine.UI.Button>(true) : null;
        }

        private bool IsExchangeable()
        {
            var parts = PurchaseParts();
            // The card is exchangeable if the purchase parts are active in the hierarchy, or
            // otherwise if a Button enclosing them is active and enabled.
            if (parts != null && parts.gameObject.activeInHierarchy) return true;
            var b = ExchangeButton();
            return b != null && b.isActiveAndEnabled;
        }

        private string ExchangeLabel()
        {
            string label = "Exchange";
            var b = ExchangeButton();
            // A Button that is present but not interactable is spoken as "Exchange, unavailable";
            // Enter still calls OpenExchange on it.
            if (b != null && !b.IsInteractable()) label += ", unavailable";
            return label;
        }

        private void OpenExchange()
        {
            if (_overlay == null) return;
            // Exceptions are swallowed, so a failed open produces no speech.
            try { _overlay.PurchaseCardButtonActions(); }
            catch { }
        }

        private void EnsureLines()
        {
            var card = SelectedCard();
            if (card == null)
            {
                _lines.Clear();
                _linesCardId = null;
                return;
            }
            // Sections calls this on every Up or Down, so the cache avoids a database query per
            // key press; ResetToCard clears the ID, so a flip or a new Setup rebuilds the lines.
            if (_linesCardId == card.CardID) return;
            _lines.Clear();
            try
            {
                var data = ManagerSingleton<CardDatabaseManager>.instance
                    ?.TryGetCardFromDatabase(card.CardID);
                // A failed lookup or DetailLines call leaves _lines empty, which hides the Details
                // section for this card.
                if (data != null) _lines.AddRange(CardText.DetailLines(data));
            }
            catch { }
            _linesCardId = card.CardID;
        }

        private void StepLine(int dir)
        {
            EnsureLines();
            if (_lines.Count == 0) return;
            int next = _lineIndex + dir;
            // The index stays within the lines without wrapping; at either end the key is ignored.
            if (next < 0 || next >= _lines.Count) return;
            _lineIndex = next;
            _router.Speech.Say(_lines[_lineIndex], interrupt: true);
        }

        /// <summary>Up from the first Details line goes back to the previous section.</summary>
        private void DetailUp()
        {
            if (_lineIndex <= 0)
            {
                MoveSection(-1);
                return;
            }
            StepLine(-1);
        }

        private CardDatabase.DataAccess.ICardDataRow SelectedCard()
        {
            if (_overlay == null || CardGetter == null) return null;
            // An invoke failure or an unexpected type yields null, which callers treat as no card.
            try { return CardGetter.Invoke(_overlay, null) as CardDatabase.DataAccess.ICardDataRow; }
            catch { return null; }
        }

        private int Owned(CardDatabase.DataAccess.ICardDataRow card)
        {
            if (_overlay == null || card == null || StackGetter == null) return 0;
            try
            {
                var stack = StackGetter.Invoke(_overlay, null) as ArchetypeDBCards;
                // The count is the stack's total for this card ID; any error falls through to 0,
                // which is announced as "not owned".
                if (stack != null) return stack.TotalOwnedQuantityForSpecificCard(card.CardID);
            }
            catch { }
            return 0;
        }
    }
}
