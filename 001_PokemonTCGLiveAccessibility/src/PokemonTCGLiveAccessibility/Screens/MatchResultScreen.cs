/*
 * Speaks the end-of-match results and drives the results overlay from the keyboard, using Harmony
 * postfixes on the game's results overlay, reward view and stats page. One instance, kept in a
 * static field, receives every postfix. Show stores the overlay and the outcome text and activates
 * the handler through the router. The reward postfix speaks only while the handler is active, and
 * the stats postfixes set or clear a flag that switches Tick between list navigation of the stats
 * page and watching the Return button. Values inside the game's components are read by reflection,
 * by field name.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// End-of-match results: outcome (won/lost) plus the reward summary (experience, battle-pass XP,
    /// rank points, items dropped), announced when the results panel appears. Enter or Space presses
    /// the "Return to Main Menu" button. A match that ends through special game-end rules may show
    /// the stats page first; that page is announced and its buttons get list navigation.
    /// </summary>
    internal sealed class MatchResultScreen : IScreenHandler
    {
        /// <summary>
        /// Set by the constructor; the static postfixes reach all state through it, and a later
        /// construction replaces it.
        /// </summary>
        private static MatchResultScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// Navigator used only on the stats page, with Tab disabled so that only list keys move the
        /// focus.
        /// </summary>
        private readonly PokemonTCGLiveAccessibility.Navigation.KeyboardNavigator _statsNav;
        /// <summary>
        /// Overlay from the latest Show; once it is lost or destroyed, Tick deactivates the
        /// handler.
        /// </summary>
        private MatchResultsScreenOverlay _overlay;
        /// <summary>
        /// True from OnShow's activation until Tick deactivates; it gates the reward announcement
        /// and decides whether Show activates or re-announces.
        /// </summary>
        private bool _active;
        private bool _onStatsPage;
        /// <summary>
        /// Makes the Return button's label speak once each time it becomes usable; cleared when it
        /// stops being usable and on every Show.
        /// </summary>
        private bool _returnAnnounced;
        /// <summary>
        /// Filled on the first ReturnButton call and reused afterwards.
        /// </summary>
        private static System.Reflection.FieldInfo _returnButtonField;

        public string Name => "Match result";

        public MatchResultScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _statsNav = new PokemonTCGLiveAccessibility.Navigation.KeyboardNavigator(_router.Speech) { AllowTab = false };
        }

        /// <summary>
        /// The constructor registers the instance itself. The Show patch is required: if the method
        /// is missing, this logs an error and returns before any other patch. The reward and stats
        /// patches are optional, and a missing stats method is skipped silently. Any exception is
        /// logged and not rethrown, so a failed install leaves the game running.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            try
            {
                new MatchResultScreen(router);
                var show = AccessTools.Method(typeof(MatchResultsScreenOverlay), "Show");
                if (show == null) { Log.Error("MatchResultScreen: MatchResultsScreenOverlay.Show not found"); return; }
                harmony.Patch(original: show, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultScreen), nameof(Show_Postfix))));
                // The rewards are shown separately, by MatchRewardView.
                var setup = AccessTools.Method(typeof(MatchRewardView), "SetupAndShow");
                if (setup != null) harmony.Patch(original: setup, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultScreen), nameof(Rewards_Postfix))));
                else Log.Warn("MatchResultScreen: MatchRewardView.SetupAndShow not found");
                // The game-end stats page, when a match ends by special rules.
                var showStats = AccessTools.Method(typeof(MatchResultsStats), "ShowStatsPage");
                if (showStats != null)
                    harmony.Patch(original: showStats, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultScreen), nameof(StatsShow_Postfix))));
                var hideStats = AccessTools.Method(typeof(MatchResultsStats), "HideStatsPage");
                if (hideStats != null)
                    harmony.Patch(original: hideStats, postfix: new HarmonyMethod(AccessTools.Method(typeof(MatchResultScreen), nameof(StatsHide_Postfix))));
                Log.Info("MatchResultScreen installed");
            }
            catch (Exception e) { Log.Error("MatchResultScreen.Install threw: " + e.Message); }
        }

        /// <summary>
        /// Harmony injects the original's arguments by matching parameter names, and __instance is
        /// the overlay. The catch keeps a handler failure from propagating into the game's Show.
        /// </summary>
        static void Show_Postfix(MatchResultsScreenOverlay __instance, bool won, string gameEndReasonLocID)
        {
            if (_instance == null) return;
            try { _instance.OnShow(__instance, won, gameEndReasonLocID); }
            catch (Exception e) { Log.Error("MatchResultScreen.OnShow threw: " + e.Message); }
        }

        static void StatsShow_Postfix(MatchResultsStats __instance)
        {
            if (_instance == null) return;
            try { _instance.OnStatsPage(__instance); }
            catch (Exception e) { Log.Error("MatchResultScreen.OnStatsPage threw: " + e.Message); }
        }

        /// <summary>
        /// Only the flag is cleared, so Tick goes back to the Return button; the navigator keeps
        /// its old list until the next stats page rebuilds it.
        /// </summary>
        static void StatsHide_Postfix()
        {
            if (_instance != null) _instance._onStatsPage = false;
        }

        /// <summary>The game-end stats page: header, game end reason and both players' stats.
        /// Announced, then exposed as a button list of its own.</summary>
        void OnStatsPage(MatchResultsStats stats)
        {
            // The order matters: the description is spoken first with interrupt, then the list is
            // built and its signature recorded so that Tick doesn't rebuild it at once. The focus
            // then interrupts only when nothing was said, so the button label queues after the
            // description.
            _onStatsPage = true;
            string say = StatsAnnouncement(stats);
            if (!string.IsNullOrWhiteSpace(say)) _router.Speech.Say(say, interrupt: true);
            // Buttons after the description.
            RebuildStatsButtons();
            _lastStatsButtonSig = StatsButtonSig();
            if (_statsNav.Count > 0) FocusStatsDefault(interruptPrior: string.IsNullOrWhiteSpace(say));
        }

        /// <summary>Default focus on the stats page: the last button that isn't Add Friend,
        /// normally Return.</summary>
        void FocusStatsDefault(bool interruptPrior)
        {
            if (_statsNav.Count == 0) return;
            Button friend = AddFriendButton();
            // Walks back from the last item past the Add Friend button, but never below index 0.
            // For example, with [Return, Add Friend] the focus goes to index 0, and a lone Add
            // Friend button still gets focus.
            int i = _statsNav.Count - 1;
            while (i > 0 && ReferenceEquals(_statsNav.Items[i], friend)) i--;
            _statsNav.FocusIndex(i, announce: true, interrupt: interruptPrior);
        }

        /// <summary>The Add Friend button of the overlay's AddFriendFromMatchResults, or null.</summary>
        Button AddFriendButton()
        {
            if (_overlay == null) return null;
            try
            {
                // The true argument includes inactive children in the search.
                var afr = _overlay.GetComponentInChildren<AddFriendFromMatchResults>(true);
                // Yields null when the field is absent or doesn't hold a Button.
                return afr != null ? ReadField<Button>(afr, "_sendRequestButton") : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Blank parts are dropped and the rest joined with ". "; if every part is blank the result
        /// is an empty string, which OnStatsPage treats as nothing to say.
        /// </summary>
        string StatsAnnouncement(MatchResultsStats stats)
        {
            var parts = new System.Collections.Generic.List<string>();
            string header = LocOf(ReadField<TPCI.Localization.LocText>(stats, "headerText")); // MATCH RESULTS
            if (!string.IsNullOrWhiteSpace(header)) parts.Add(header);
            string reason = LocOf(ReadField<TPCI.Localization.LocText>(stats, "gameEndReasonText"));
            if (!string.IsNullOrWhiteSpace(reason)) parts.Add(reason);
            string me = StatLine(ReadField<Component>(stats, "playerStats"));
            if (!string.IsNullOrWhiteSpace(me)) parts.Add(me);
            string opp = StatLine(ReadField<Component>(stats, "opponentStats"));
            if (!string.IsNullOrWhiteSpace(opp)) parts.Add(opp);
            return string.Join(". ", parts);
        }

        /// <summary>One MatchResultsStatsPage (yours or the opponent's): the player name
        /// then its two counters, e.g. "Total damage dealt 590", "Coin flips won 1".</summary>
        static string StatLine(Component page)
        {
            if (page == null) return null;
            string who = LocOf(ReadField<TPCI.Localization.LocText>(page, "playerNameDisplay"));
            string[] fields = { "totalDamageStat", "coinFlipStat" };
            var entries = new System.Collections.Generic.List<string>();
            foreach (var f in fields)
            {
                var e = StatEntry(ReadField<Component>(page, f));
                if (!string.IsNullOrWhiteSpace(e)) entries.Add(e);
            }
            string stats = string.Join(", ", entries);
            // With a name and stats this gives "Name: Total damage dealt 590, Coin flips won 1";
            // with no name it gives the stats alone, or null; with no stats it gives the name
            // alone.
            if (string.IsNullOrWhiteSpace(who))
                return string.IsNullOrWhiteSpace(stats) ? null : stats;
            return string.IsNullOrWhiteSpace(stats) ? who : who + ": " + stats;
        }

        /// <summary>One MatchResultsStatEntry (the stat name over its number).</summary>
        static string StatEntry(Component entry)
        {
            if (entry == null) return null;
            string name = LocOf(ReadField<TPCI.Localization.LocText>(entry, "statNameDisplay"));
            string count = LocOf(ReadField<TPCI.Localization.LocText>(entry, "statCountDisplay"));
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(count)) return null;
            // A null part concatenates as empty, and Trim removes the space left over, so a lone
            // count reads as just the number.
            return (name + " " + count).Trim();
        }

        void RebuildStatsButtons()
        {
            if (_overlay == null) return;
            // Only buttons in the active hierarchy that are interactable, sorted by ReadingOrder
            // so the list runs top to bottom, then left to right.
            var found = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && b.IsInteractable())
                .OrderBy(b => ReadingOrder(b.transform));
            var items = found.Cast<Selectable>().ToList();
            _statsNav.SetItems(items);
            _statsNav.ForceFlatVertical();
        }

        /// <summary>Names of the active, interactable buttons on the stats page.</summary>
        string StatsButtonSig()
        {
            // Tick compares this against _lastStatsButtonSig. It uses hierarchy order, not reading
            // order, and any change in which buttons are named or usable triggers a rebuild.
            if (_overlay == null) return "";
            var sig = _overlay.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && b.IsInteractable())
                .Select(b => b.gameObject.name);
            return string.Join(",", sig);
        }

        static string LocOf(TPCI.Localization.LocText t)
        {
            string s = t != null ? t.CurrentText : null;
            // Null, empty and whitespace all become null, so callers can test every case with
            // IsNullOrWhiteSpace.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Higher y comes first, and y is weighted so it outweighs x. For example, (100, 300)
            // gives -2999900 and (500, 200) gives -1999500, so the upper button sorts first even
            // though it is further left.
            return -p.y * 10000f + p.x;
        }

        static void Rewards_Postfix(MatchRewardView __instance)
        {
            // Rewards are spoken only after Show has activated the handler.
            if (_instance == null || !_instance._active) return;
            try { _instance.AnnounceRewards(__instance); }
            catch (Exception e) { Log.Error("MatchResultScreen.AnnounceRewards threw: " + e.Message); }
        }

        /// <summary>Announces the rewards: experience, battle-pass experience and rank points,
        /// from the MatchRewardView fields, plus items dropped.</summary>
        void AnnounceRewards(MatchRewardView view)
        {
            var parts = new System.Collections.Generic.List<string>();
            AddCount(parts, view, "playerXPCount", "Experience");
            AddCount(parts, view, "challengeXPCount", "Battle Pass experience");
            AddCount(parts, view, "rankXPCount", "Rank points");
            // Items dropped: packs, coins, sleeves, deck boxes, decks, avatar items.
            var itemsHolder = ReadField<Transform>(view, "buildAndBattleRewardsHolder");
            if (itemsHolder != null && itemsHolder.gameObject.activeInHierarchy)
            {
                // The false argument means only active slots are read.
                foreach (var slot in itemsHolder.GetComponentsInChildren<ProductItemSummarySlot>(false))
                {
                    object raw = ReadField<object>(slot, "currentItem");
                    // A value that isn't an ItemData becomes the default struct.
                    var item = raw is SharedLogicUtils.source.DataTypes.ItemData d ? d : default;
                    // Slots whose item type is -1 are skipped.
                    if ((int)item.itemType == -1) continue;
                    object numRaw = ReadField<object>(slot, "numberOfItems");
                    // The count prefers numberOfItems when it is a positive int, then a positive
                    // item.amount, then 1. For example, numberOfItems 0 and amount 3 give 3.
                    int count = numRaw is int i && i > 0 ? i : (item.amount > 0 ? item.amount : 1);
                    string name = ItemName(item);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A count of 3 reads as "booster pack times 3"; a single item gives just its
                    // name.
                    parts.Add(count > 1 ? string.Format("{0} times {1}", name, count) : name);
                }
            }
            string heading = LocalizationHook.Get("match_results_match_rewards");
            if (string.IsNullOrWhiteSpace(heading)) heading = "Match rewards";
            // The message reads, for example, "Match rewards. Experience, 120. Rank points, 15",
            // or just the heading when nothing was found.
            string msg = parts.Count > 0 ? heading + ". " + string.Join(". ", parts) : heading;
            _router.Speech.Say(msg, interrupt: true);
            Log.Info("Match rewards: " + string.Join(" | ", parts));
        }

        static void AddCount(System.Collections.Generic.List<string> parts, MatchRewardView view, string field, string label)
        {
            var t = ReadField<TPCI.Localization.LocText>(view, field);
            // A counter whose label is inactive in the hierarchy, or whose text is blank, is left
            // out.
            if (t == null || !t.gameObject.activeInHierarchy) return;
            string text = t.CurrentText;
            if (string.IsNullOrWhiteSpace(text)) return;
            parts.Add(label + ", " + text.Trim());
        }

        /// <summary>An ItemData named by a card's name for card items, the currency words for
        /// currencies, its own content loc key where the game localizes it, else a generic word.</summary>
        static string ItemName(SharedLogicUtils.source.DataTypes.ItemData item)
        {
            // Card items are named from the card database; a missing row or any exception falls
            // through to the type switches. Currency types then get shop wording whatever their
            // content key.
            if (item.itemType == SharedLogicUtils.source.DataTypes.ItemData.ItemType.CardItem && !string.IsNullOrEmpty(item.clientId))
            {
                try
                {
                    var row = TPCI.Shared.Singletons.ManagerSingleton<CardDatabase.DataAccess.CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                    if (row != null) return CardText.NameWithType(row);
                }
                catch { }
            }
            switch (item.itemType)
            {
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Currency:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.Coins);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.CurrencyTypeII:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.StarDustBalance);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.WonderPick:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.WonderPick);
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.RealMoney:
                    return ShopLabels.CurrencyWord(SharedLogicUtils.source.DataTypes.CurrencyType.RealMoney);
            }
            string named = LocalizationHook.Get(item.contentLocId);
            // Lookups that come back containing "(Missing)" count as untranslated, so the generic
            // words below are used instead.
            if (!string.IsNullOrWhiteSpace(named) && !named.Contains("(Missing)")) return named.Trim();
            switch (item.itemType)
            {
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Pack: return "booster pack";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.Avatars: return "coin";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.CardSleeve: return "card sleeve";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.CardBox: return "deck box";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.GenericDeck: return "deck";
                case SharedLogicUtils.source.DataTypes.ItemData.ItemType.AvatarItem: return "avatar item";
                default: return "item";
            }
        }

        /// <summary>
        /// Walks up the base types because GetField with NonPublic doesn't return private fields
        /// declared on a base class. Returns null when no type declares the field or the value
        /// isn't a T; with T as object, value-type fields come back boxed.
        /// </summary>
        static T ReadField<T>(object instance, string name) where T : class
        {
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        void OnShow(MatchResultsScreenOverlay overlay, bool won, string gameEndReasonLocID)
        {
            _overlay = overlay;
            // Reset so the Return label is spoken again for this showing.
            _returnAnnounced = false;
            // The outcome line, spoken by Announce.
            string reason = PokemonTCGLiveAccessibility.Hooks.LocalizationHook.Get(gameEndReasonLocID);
            _outcome = won ? "You won." : "You lost.";
            if (!string.IsNullOrWhiteSpace(reason)) _outcome += " " + reason;
            // The first Show activates the handler, and the router then calls OnEnter, which
            // announces; a repeated Show while active re-announces directly.
            if (!_active)
            {
                _active = true;
                _router.Activate(this);
            }
            else
            {
                Announce();
            }
        }

        public void OnEnter() => Announce();
        public void OnResume() => Announce();
        public void OnExit() { }
        public void RespeakAll() { Announce(); }

        public string StateSignature()
        {
            // "dead" while no overlay is held; otherwise the outcome text, so a new outcome
            // changes the signature.
            return _overlay == null ? "MatchResult|dead" : "MatchResult|" + _outcome;
        }

        string _outcome = "";
        /// <summary>
        /// Set in OnStatsPage and in Tick; it lets Tick notice when the stats buttons change.
        /// </summary>
        string _lastStatsButtonSig = "";

        void Announce()
        {
            _router.Speech.Say(_outcome, interrupt: true);
        }

        /// <summary>Enter or Space presses Return to Main Menu; on the stats page the buttons
        /// get list navigation instead.</summary>
        public void Tick()
        {
            // Unity's overloaded == makes a destroyed overlay compare equal to null, so a
            // torn-down result screen ends the handler here.
            if (_overlay == null || _overlay.gameObject == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }
            // Keys are ignored while the game window isn't focused.
            if (!Application.isFocused) return;
            // The game-end stats page: its buttons get the normal list navigation.
            if (_onStatsPage)
            {
                string sig = StatsButtonSig();
                // On a change, the list is rebuilt and the navigator is not ticked in the same
                // frame.
                if (sig != _lastStatsButtonSig)
                {
                    // Rebuild the list; when it was empty before, focus the default button.
                    bool wasEmpty = _statsNav.Count == 0;
                    _lastStatsButtonSig = sig;
                    RebuildStatsButtons();
                    // Focus is placed only when the list was empty, so an existing focus isn't
                    // moved by a rebuild.
                    if (wasEmpty && _statsNav.Count > 0) FocusStatsDefault(interruptPrior: true);
                    return;
                }
                _statsNav.Tick();
                return;
            }
            var returnBtn = ReturnButton(_overlay);
            bool interactable = returnBtn != null && returnBtn.isActiveAndEnabled && returnBtn.IsInteractable();
            if (interactable && !_returnAnnounced)
            {
                _returnAnnounced = true;
                // Not interrupting lets the label queue after the outcome line.
                _router.Speech.Say(PokemonTCGLiveAccessibility.Navigation.KeyboardNavigator.DefaultLabel(returnBtn), interrupt: false);
            }
            else if (!interactable) _returnAnnounced = false;
            // Enter, keypad Enter or Space advances.
            bool enter = (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Space));
            if (!enter) return;
            // Advance runs even when Return isn't usable, because it then falls back to the
            // overlay's flag.
            Advance();
        }

        /// <summary>Runs the match's own final button (Return to Main Menu) via its onClick, or
        /// else sets the overlay's button-tapped flag.</summary>
        void Advance()
        {
            if (_overlay == null) return;
            try
            {
                var btn = ReturnButton(_overlay);
                if (btn != null && btn.isActiveAndEnabled && btn.IsInteractable())
                    btn.onClick.Invoke();
                else
                    _overlay.SetButtonTappedFlag();
            }
            catch (Exception e) { Log.Error("MatchResultScreen.Advance threw: " + e.Message); }
        }

        static UnityEngine.UI.Button ReturnButton(MatchResultsScreenOverlay overlay)
        {
            // If the field doesn't exist the cache stays null, the lookup repeats on each call and
            // the method returns null.
            if (_returnButtonField == null)
                _returnButtonField = typeof(MatchResultsScreenOverlay).GetField("returnToMainMenuButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return _returnButtonField?.GetValue(overlay) as UnityEngine.UI.Button;
        }
    }
}
