/*
 * Patches ContentItemGrantingOverlay.Activate and OnDeActivate with Harmony postfixes, so the one
 * shared ItemGrantScreen registers with the ScreenRouter while a reward overlay is up. Tick does
 * all the work each frame in a fixed order: it ends the screen when the overlay is gone, handles
 * the collected totals display, sends booster packs to TickBooster, and otherwise announces the
 * overlay's current item whenever it changes. Focus is either the item (0) or Collect All (1),
 * moved with Left and Right; Down and Up walk the detail lines in _lines through _lineIndex. Game
 * state is read by field name through reflection, and ReadField returns null when a field is
 * absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TPCI.Localization;
using TPCI.Rainier.Display;
using TPCI.Rainier.Display.PostGameResults;
using CardDatabase.DataAccess;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The reward overlay (ContentItemGrantingOverlay): announces each granted item, lets the
    // keyboard read its detail lines, reveal booster pack cards one by one, press Collect All,
    // and close the collected totals display.
    internal sealed class ItemGrantScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor so the static postfixes can reach the handler.
        /// </summary>
        private static ItemGrantScreen _instance;

        private readonly ScreenRouter _router;
        private ContentItemGrantingOverlay _overlay;
        private bool _active;
        /// <summary>
        /// Detail lines of the announced card, filled only for cards; for other items it is empty
        /// and Down says nothing. _lineIndex -1 means the item summary is current rather than a
        /// line.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private int _lineIndex = -1;

        // Which item the screen has announced, and whether its name is still missing
        private ContentItemRewardController _shown;
        /// <summary>
        /// Set once the totals display is spoken, so it is announced once per showing.
        /// </summary>
        private bool _finalAnnounced;
        /// <summary>
        /// Set when a non-card item had no title text yet; Tick retries the announcement each frame
        /// until the title has text.
        /// </summary>
        private bool _namePending;
        public string Name => "Rewards";

        // 0 = the item itself, 1 = Collect All
        private int _focus;

        // The booster being shown and the interaction state last announced for it
        private ContentItemRewardController_Booster _booster;
        /// <summary>
        /// Starts at int.MinValue, the same value BoosterState returns when it can't read the
        /// state, so an unreadable state never triggers an announcement.
        /// </summary>
        private int _boosterState = int.MinValue;

        public ItemGrantScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The result is discarded because the constructor stores itself in _instance.
            new ItemGrantScreen(router);
            var activate = AccessTools.Method(typeof(ContentItemGrantingOverlay), "Activate");
            if (activate == null)
            {
                Log.Error("ItemGrantScreen: could not resolve ContentItemGrantingOverlay.Activate");
                return;
            }

            harmony.Patch(activate, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(ItemGrantScreen), nameof(Activate_Postfix))));
            // OnDeActivate is patched only when found; without it the screen still ends through
            // Tick's check on the overlay's active state.
            var deactivate = AccessTools.Method(typeof(ContentItemGrantingOverlay), "OnDeActivate");
            if (deactivate != null)
            {
                harmony.Patch(deactivate, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(ItemGrantScreen), nameof(Deactivate_Postfix))));
            }

            Log.Info("ItemGrantScreen installed");
        }

        private static void Activate_Postfix(ContentItemGrantingOverlay __instance)
        {
            if (_instance == null)
            {
                return;
            }

            _instance._overlay = __instance;
            // A second Activate while open only replaces the overlay reference, so later checks
            // and Deactivate_Postfix use the newest overlay.
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        // Only the overlay that was last activated closes this screen.
        private static void Deactivate_Postfix(ContentItemGrantingOverlay __instance)
        {
            if (_instance == null || _instance._overlay != __instance || !_instance._active)
            {
                return;
            }

            // Checking _active first keeps a repeated deactivate from reaching the router twice.
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._overlay = null;
        }

        public void OnEnter()
        {
            // With _shown null the first Tick treats the current item as new and announces it;
            // clearing _finalAnnounced lets the totals be spoken again.
            _shown = null;
            _lineIndex = -1;
            _finalAnnounced = false;
        }

        // Back from a screen above: forget the shown item so Tick announces it again.
        public void OnResume()
        {
            _shown = null;
            _lineIndex = -1;
        }

        public void OnExit() { }

        public void RespeakAll()
        {
            if (_shown != null)
            {
                AnnounceItem(_shown, interrupt: true);
            }
        }

        public string StateSignature()
        {
            // Holds only whether some item is shown, not which one, so moving from one item to
            // another leaves it unchanged while a line move or the totals announcement changes it.
            return _overlay == null
                ? "Rewards|dead"
                : "Rewards|" + (_shown != null) + "|" + _lineIndex + "|" + _finalAnnounced;
        }

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }

            // Returning here also postpones announcing a new item until the window has focus
            // again.
            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            // The collected totals display: announce it once; Enter or Backspace closes it.
            if (ResultsActive())
            {
                if (!_finalAnnounced)
                {
                    _finalAnnounced = true;
                    // Clearing _shown means that when the totals close and an item is current
                    // again, Tick announces it afresh.
                    _shown = null;
                    AnnounceCollected(interrupt: true);
                }
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace))
                {
                    _overlay.OnFinalDisplayClick(); // the overlay's own press
                }
                return;
            }
            // Reset when the totals are gone so a later totals display is spoken again.
            _finalAnnounced = false;

            // currentItem can be null; then _shown becomes null, nothing is spoken and the keys
            // below are ignored.
            ContentItemRewardController item = _overlay.currentItem;

            // A booster pack has its own announcements and keys.
            if (item is ContentItemRewardController_Booster booster)
            {
                TickBooster(booster);
                return;
            }
            // Forgetting the booster means that returning to it makes TickBooster reset and read
            // its state again.
            _booster = null;

            // Change is detected by reference; a new item resets the line position and focus.
            if (item != _shown)
            {
                _shown = item;
                _lineIndex = -1;
                _focus = 0;
                if (item != null)
                {
                    AnnounceItem(item, interrupt: true);
                }
            }
            else if (_namePending && item != null)
            {
                AnnounceItem(item, interrupt: true); // the title landed after the first read
            }

            if (item == null)
            {
                return;
            }

            // Collect All can take focus only while its button is active and enabled.
            bool collectAll = _overlay.collectAllButton != null && _overlay.collectAllButton.isActiveAndEnabled;
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow))
            {
                // Left re-reads the item summary only when focus was on Collect All; on the item
                // it does nothing.
                if (_focus != 0)
                {
                    _focus = 0;
                    _lineIndex = -1;
                    AnnounceItem(item, interrupt: true);
                }
                return;
            }
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow))
            {
                if (collectAll && _focus != 1)
                {
                    _focus = 1;
                    _router.Speech.Say(CollectAllLabel());
                }
                return;
            }
            // While Collect All has focus only Enter acts; Down, Up and Backspace are ignored.
            if (_focus == 1)
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))
                {
                    CollectAll();
                }
                return;
            }

            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow))
            {
                if (_lines.Count > 0)
                {
                    // Down stops at the last line: with 3 lines the index goes -1, 0, 1, 2, 2,
                    // repeating the last line.
                    _lineIndex = Math.Min(_lineIndex + 1, _lines.Count - 1);
                    _router.Speech.Say(_lines[_lineIndex]);
                }
            }
            else if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow))
            {
                // Up from the first line, or from the summary, goes back to -1 and re-reads the
                // summary instead of wrapping.
                if (_lineIndex <= 0)
                {
                    _lineIndex = -1;
                    AnnounceItem(item, interrupt: true);
                }
                else
                {
                    _lineIndex--;
                    _router.Speech.Say(_lines[_lineIndex]);
                }
            }
            else if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace))
            {
                // Enter or Backspace is passed to the item's own OnClick.
                item.OnClick();
            }
        }

        private void AnnounceCollected(bool interrupt)
        {
            string stats = CollectedStats();
            // For stats "12 cards, 300 Credits" the speech is "Collected. Total collected: 12
            // cards, 300 Credits. Done"; with no stats it is "Collected. Done".
            string line = string.IsNullOrWhiteSpace(stats) ? "Collected" : "Collected. Total collected: " + stats;
            _router.Speech.Say(line + ". Done", interrupt);
            Log.Info("ItemGrant COLLECTED: " + stats);
        }

        private bool ResultsActive()
        {
            // resultsDisplay is read by name from the overlay; a missing field counts as no totals
            // display.
            var results = ReadField<Component>(_overlay, "resultsDisplay");
            return results != null && results.gameObject.activeInHierarchy;
        }

        // One entry per visible totals container that has a count.
        private string CollectedStats()
        {
            var results = ReadField<Component>(_overlay, "resultsDisplay");
            if (results == null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            // The order of these calls is the spoken order; a hidden container or blank count
            // leaves its entry out.
            AddStat(results, "cardsCollectedContainer", "cardCountTxt", "cards", parts);
            AddStat(results, "hardCollectedContainer", "hardCountTxt", "Crystals", parts);
            AddStat(results, "traderCollectedContainer", "traderCountTxt", "Credits", parts);
            AddStat(results, "tokensCollectedContainer", "tokenCountTxt", "Event Tokens", parts);
            return string.Join(", ", parts);
        }

        private static void AddStat(object rd, string containerField, string txtField, string label, List<string> parts)
        {
            var container = ReadField<GameObject>(rd, containerField);
            if (container == null || !container.activeInHierarchy)
            {
                return;
            }
            string val = TmpOf(ReadField<Component>(rd, txtField))?.Trim();
            if (string.IsNullOrWhiteSpace(val))
            {
                return;
            }
            // For example "5" becomes "5 Crystals", while a text such as "x5" already has a letter
            // and is kept as is.
            parts.Add(HasLetter(val) ? val : val + " " + label); // a bare number gets its label
        }

        private static bool HasLetter(string s)
        {
            foreach (char c in s)
            {
                if (char.IsLetter(c))
                {
                    return true;
                }
            }
            return false;
        }

        private string CollectAllLabel()
        {
            var btn = _overlay?.collectAllButton;
            var txt = btn != null ? btn.GetComponentInChildren<TMPro.TMP_Text>(false) : null;
            // Uses the button's visible TMP label, else "Collect All", and adds ", unavailable"
            // when the button is not interactable.
            string label = txt != null && !string.IsNullOrWhiteSpace(txt.text) ? txt.text : "Collect All";
            return btn != null && !btn.IsInteractable() ? label + ", unavailable" : label;
        }

        private void CollectAll()
        {
            var btn = _overlay?.collectAllButton;
            if (btn == null || !btn.isActiveAndEnabled)
            {
                return;
            }
            // A non-interactable button is not pressed; its label with ", unavailable" is spoken
            // instead.
            if (!btn.IsInteractable())
            {
                _router.Speech.Say(CollectAllLabel());
                return;
            }
            // Invokes the button's click listeners directly rather than sending a pointer event.
            btn.onClick?.Invoke();
        }

        // A card speaks its name, type and rarity; any other item its title and footer, and
        // stays silent until the title is there.
        private void AnnounceItem(ContentItemRewardController item, bool interrupt)
        {
            if (item == null)
            {
                return;
            }

            // Each announcement clears the totals and pending flags and replaces _lines.
            _finalAnnounced = false;
            _namePending = false;
            _lines.Clear();
            var gi = ReadField<GrantedItem>(item, "itemData");
            string id = gi?.clientId;
            // The item's clientId is looked up in the card database; an empty id, a missing
            // manager or no match takes the non-card path.
            var card = string.IsNullOrEmpty(id) ? null : ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(id);
            if (card != null)
            {
                _lines.AddRange(CardText.DetailLines(card));
                // "New, " is added when isNewCard is set on the granted item.
                string newPrefix = gi != null && gi.isNewCard ? "New, " : "";
                _router.Speech.Say(newPrefix + CardText.NameTypeRarity(card), interrupt);
                return;
            }

            var ui = ReadField<Component>(item, "ui");
            string title = ui != null ? TmpOf(ReadField<Component>(ui, "titleTxt")) : null;
            if (string.IsNullOrWhiteSpace(title))
            {
                // Nothing is spoken yet; Tick sees _namePending and calls again each frame until
                // the title text appears.
                _namePending = true;
                return;
            }
            _namePending = false;

            // The footer is optional; with one the speech is "title, footer".
            string footer = ui != null ? TmpOf(ReadField<Component>(ui, "footerTxt")) : null;
            var parts = new List<string> { title };
            if (!string.IsNullOrWhiteSpace(footer))
            {
                parts.Add(footer);
            }
            _router.Speech.Say(string.Join(", ", parts), interrupt);
        }

        private void TickBooster(ContentItemRewardController_Booster booster)
        {
            if (booster != _booster)
            {
                // A different booster resets all per-item state; _shown is set to it so switching
                // to a normal item afterwards counts as a change.
                _booster = booster;
                _boosterState = int.MinValue;
                _shown = booster;
                _lineIndex = -1;
                _lines.Clear();
                _focus = 0;
            }

            // Polled every frame, so speech follows the game's own state changes, including those
            // started by AdvanceBooster.
            int state = BoosterState(booster);
            if (state != _boosterState)
            {
                _boosterState = state;
                _lineIndex = -1;
                _focus = 0;
                if (state <= 0) // sealed: the pack name, card count and footer
                {
                    _lines.Clear();
                    _router.Speech.Say(SealedPackText(booster));
                }
                else // state n shows card n - 1
                {
                    AnnounceBoosterCard(booster, state - 1, interrupt: true);
                }
            }

            bool collectAll = _overlay.collectAllButton != null && _overlay.collectAllButton.isActiveAndEnabled;
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow))
            {
                if (_focus != 0)
                {
                    _focus = 0;
                    _lineIndex = -1;
                    // Left re-reads whatever the pack shows now: the sealed text or the current
                    // card.
                    if (_boosterState <= 0)
                    {
                        _router.Speech.Say(SealedPackText(booster));
                    }
                    else
                    {
                        AnnounceBoosterCard(booster, _boosterState - 1, interrupt: true);
                    }
                }
                return;
            }
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow))
            {
                if (collectAll && _focus != 1)
                {
                    _focus = 1;
                    _router.Speech.Say(CollectAllLabel());
                }
                return;
            }
            if (_focus == 1)
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))
                {
                    CollectAll();
                }
                return;
            }

            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow))
            {
                if (_lines.Count > 0)
                {
                    // Same clamping as for a single item, over the current card's lines.
                    _lineIndex = Math.Min(_lineIndex + 1, _lines.Count - 1);
                    _router.Speech.Say(_lines[_lineIndex]);
                }
            }
            else if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow))
            {
                if (_lineIndex <= 0)
                {
                    _lineIndex = -1;
                    // While the pack is sealed, _boosterState - 1 is negative, so
                    // AnnounceBoosterCard says "Pack".
                    AnnounceBoosterCard(booster, _boosterState - 1, interrupt: true);
                }
                else
                {
                    _lineIndex--;
                    _router.Speech.Say(_lines[_lineIndex]);
                }
            }
            else if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace))
            {
                // Enter or Backspace advances the pack through its interaction rather than the
                // item's OnClick.
                AdvanceBooster(booster);
            }
        }

        // The pack name and card count, then the footer unless it reads "(Missing)".
        private string SealedPackText(ContentItemRewardController_Booster booster)
        {
            // With no usable name and numberOfCards 10 this starts "Pack, 10 cards"; a footer is
            // then joined with ". ".
            var parts = new List<string> { $"{(PackName(booster) ?? "Pack")}, {booster.numberOfCards} cards" };
            var ui = ReadField<Component>(booster, "ui");
            string footer = ui != null ? TmpOf(ReadField<Component>(ui, "footerTxt")) : null;
            if (!string.IsNullOrWhiteSpace(footer) && !footer.Contains("(Missing)"))
            {
                parts.Add(footer.Trim());
            }
            return string.Join(". ", parts);
        }

        // The localized name of the item's id, else the title text.
        private string PackName(ContentItemRewardController_Booster booster)
        {
            // The granted item's clientId is used as the localization key.
            string fromData = LocOf(ReadField<GrantedItem>(booster, "itemData")?.clientId);
            if (fromData != null)
            {
                return fromData;
            }
            var ui = ReadField<Component>(booster, "ui");
            string title = ui != null ? TmpOf(ReadField<Component>(ui, "titleTxt")) : null;
            return string.IsNullOrWhiteSpace(title) || title.Contains("(Missing)") ? null : title.Trim();
        }

        private static string LocOf(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            try
            {
                string s = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
                // Blank results, "(Missing)" results and any exception from the lookup all count
                // as no name.
                return string.IsNullOrWhiteSpace(s) || s.Contains("(Missing)") ? null : s.Trim();
            }
            catch
            {
                return null;
            }
        }

        private void AnnounceBoosterCard(ContentItemRewardController_Booster booster, int index, bool interrupt)
        {
            _lines.Clear();
            // cardsData is read as a non-generic IList; a missing list or an index outside it
            // makes the speech "Pack".
            var cards = ReadField<IList>(booster, "cardsData");
            if (cards == null || index < 0 || index >= cards.Count)
            {
                _router.Speech.Say("Pack", interrupt);
                return;
            }
            var gi = cards[index] as GrantedItem;
            string id = gi?.clientId;
            var card = string.IsNullOrEmpty(id) ? null : ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(id);
            if (card != null)
            {
                _lines.AddRange(CardText.DetailLines(card));
                string newPrefix = gi != null && gi.isNewCard ? "New, " : "";
                // Index 2 of a 5-card pack ends the speech with "3 of 5".
                _router.Speech.Say($"{newPrefix}{CardText.NameTypeRarity(card)}, {index + 1} of {booster.numberOfCards}", interrupt);
            }
            else
            {
                // Not in the card database: speak the id.
                _router.Speech.Say(string.IsNullOrEmpty(id) ? "Card" : id, interrupt);
            }
        }

        // The interaction's private state field; int.MinValue when it can't be read.
        private static int BoosterState(ContentItemRewardController_Booster booster)
        {
            // Two reflection steps: the booster's interaction field, then its non-public instance
            // field "state"; a missing field or a non-int value gives int.MinValue.
            var interaction = ReadField<Component>(booster, "interaction");
            if (interaction == null)
            {
                return int.MinValue;
            }
            var f = interaction.GetType().GetField("state", BindingFlags.Instance | BindingFlags.NonPublic);
            return f?.GetValue(interaction) is int state ? state : int.MinValue;
        }

        /// <summary>
        /// Resolved from the first interaction's runtime type and then reused for every later
        /// booster.
        /// </summary>
        private static MethodInfo _onActiveClick;

        // Presses the interaction's own OnActiveClick.
        private static void AdvanceBooster(ContentItemRewardController_Booster booster)
        {
            try
            {
                var interaction = ReadField<Component>(booster, "interaction");
                if (interaction == null)
                {
                    return;
                }
                if (_onActiveClick == null)
                {
                    _onActiveClick = interaction.GetType().GetMethod("OnActiveClick",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                _onActiveClick?.Invoke(interaction, null);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so Tick carries on.
                Log.Error("ItemGrant: booster advance threw: " + ex.Message);
            }
        }

        // The text of the component's own or first child TMP label, null when blank.
        private static string TmpOf(Component c)
        {
            if (c == null)
            {
                return null;
            }
            // The component's own TMP_Text is tried first, then the first one among its active
            // children.
            TMPro.TMP_Text tmp = c.GetComponent<TMPro.TMP_Text>() ?? c.GetComponentInChildren<TMPro.TMP_Text>(false);
            return tmp != null && !string.IsNullOrWhiteSpace(tmp.text) ? tmp.text : null;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks the base types because Type.GetField does not return private fields declared
            // on a base class; the first match is cast with as, so a value of another type, like a
            // missing field, gives null.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return f.GetValue(instance) as T;
                }
            }
            return null;
        }
    }
}
