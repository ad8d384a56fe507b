/*
 * Checks the mod's hooks into game code. Each test builds a minimal scene or sets static game
 * state, drives frames and key presses, and compares the speech lines produced. The assertions
 * show that Spoken() returns only what was said since its previous call, as "speak:", "queue:" or
 * "stop" lines. Tests that set statics on NetworkMatchController, MatchNetworkParser,
 * LocalizationManager or the FTUEManager singleton set them back to null or default before
 * returning. The private helpers at the end build shared fixtures: a battle-request overlay, a
 * ranked animation controller, a running tutorial manager and positioned currency displays.
 */
using System.Collections.Generic;
using _Rainier.Scripts.BattleLog;
using RainierClientSDK;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;
using TMPro;
using TPCI.Localization;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using TPCI.UI.PlaySubGroups;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Tests here reset the statics they touch themselves, because no Dispose override is declared in
/// this class.
/// </summary>
public class CoreHooksTests : MainModTest
{
    [Fact] // M2: focus loss stops speech; regaining it re-speaks the active screen only when it changed.
    public void FocusLossStopsSpeechAndReturnRespeaksOnlyAChangedScreen()
    {
        // BattleRequest already runs one frame, so the opening announcement is waiting before any
        // focus change.
        var (panel, deck) = BattleRequest();
        Assert.Equal(new[] { "speak: Battle request. Deck Blaze", "queue: Send, 1 of 1" }, Spoken());
        Focus(false);
        Assert.Equal(new[] { "stop" }, Spoken());
        // Regaining focus on an unchanged screen produces no speech, not even a repeat of the
        // announcement.
        Focus(true);
        Assert.Empty(Spoken());
        // The deck text changes while the window is unfocused, so on return the announcement
        // differs and is spoken again after the stop.
        Focus(false); deck.text = "Frost"; Focus(true);
        Assert.Equal(new[] { "stop", "speak: Battle request. Deck Frost", "queue: Send, 1 of 1" }, Spoken());
        // Closing and running a frame lets the mod drop the screen, so the next test does not
        // start with it active.
        panel.Close(); Frame();
    }

    [Fact] // M3: a string the game looked up is read back by id once the manager no longer has it.
    public void LookedUpStringIsReadBackByIdFromTheCache()
    {
        // Looking the id up through the live manager is the only step that can put "Great Ball"
        // into the cache, because the manager is nulled on the next line.
        LocalizationManager.Instance = new LocalizationManager { strings = { ["rank_m3"] = "Great Ball" } };
        Assert.Equal("Great Ball", LocalizationManager.Instance.GetString("rank_m3"));
        LocalizationManager.Instance = null;
        // With a null message no messageTxt is set, so only the rank name is queued.
        Rank(null, "rank_m3").Play(RankedAnimController.Mode.RANK_UP);
        Assert.Equal(new[] { "queue: Great Ball" }, Spoken());
    }

    [Fact] // M4: the parser reports busy while a message to the server is still being sent.
    public void PerformingAnimationsIsTrueWhileAMessageIsSending()
    {
        // sendingMsg alone drives the result here, in both directions; nulling currentMatchInfo
        // afterwards keeps later tests out of a match.
        NetworkMatchController.currentMatchInfo = new MatchInfo { sendingMsg = true };
        Assert.True(MatchNetworkParser.PerformingAnimations());
        NetworkMatchController.currentMatchInfo.sendingMsg = false;
        Assert.False(MatchNetworkParser.PerformingAnimations());
        NetworkMatchController.currentMatchInfo = null;
    }

    [Fact] // M5: new lines spoken at once on our turn, held during the opponent's animations until an operation completes.
    public void BattleLogLinesSpokenOrHeldUntilAnOperationCompletes()
    {
        var log = Root("BattleLog").AddComponent<BattleLog>();
        // With isMyTurn true the line is queued at once, even though performingAnimations is set.
        NetworkMatchController.currentMatchInfo = new MatchInfo { myPlayerInfo = new PlayerInfo { isMyTurn = true } };
        MatchNetworkParser.performingAnimations = true;
        log.AddMainEntries(new[] { new Entry("Pikachu used Thunder") });
        Assert.Equal(new[] { "queue: Pikachu used Thunder" }, Spoken());
        // On the opponent's turn with animations running, both new lines are held.
        NetworkMatchController.currentMatchInfo.myPlayerInfo.isMyTurn = false;
        log.AddMainEntries(new[] { new Entry("Staryu used Tackle"), new Entry("Pikachu took 20 damage") });
        // A StartEndCapOperation completing leaves the held lines in place; only the
        // MatchOperation releases them, in their original order.
        MatchNetworkParser.OperationComplete(new StartEndCapOperation(), null);
        Assert.Empty(Spoken());
        MatchNetworkParser.OperationComplete(new MatchOperation(), null);
        Assert.Equal(new[] { "queue: Staryu used Tackle", "queue: Pikachu took 20 damage" }, Spoken());
        // EndMatch releases and discards anything still held, so no line reaches the next test.
        EndMatch();
    }

    [Fact] // Held lines: a batch end releases them; a later immediate line goes after them; a reset drops them and keeps the events.
    public void BattleLogHeldLinesReleasedInOrderOrDroppedOnReset()
    {
        // There is no currentMatchInfo here, so performingAnimations alone decides whether lines
        // are held.
        var log = Root("BattleLog").AddComponent<BattleLog>();
        MatchNetworkParser.performingAnimations = true;
        // The null entry is skipped, and the entry whose plain text is a single space is read from
        // its display string "B".
        log.AddMainEntries(new[] { new Entry("A"), null, new Entry(" ", "B") });
        MatchNetworkParser.OperationBatchComplete();
        Assert.Equal(new[] { "queue: A", "queue: B" }, Spoken());
        // "C" is held because animations are still on; "D" arrives with them off and is queued
        // after "C", not before it.
        log.AddMainEntries(new[] { new Entry("C") });
        MatchNetworkParser.performingAnimations = false;
        log.AddMainEntries(new[] { new Entry("D") });
        Assert.Equal(new[] { "queue: C", "queue: D" }, Spoken());
        // "stale" is held, and ResetCachedStaticElements drops it; "E", held after the reset, is
        // still released by the next batch end.
        MatchNetworkParser.performingAnimations = true;
        log.AddMainEntries(new[] { new Entry("stale") });
        MatchNetworkParser.ResetCachedStaticElements();
        log.AddMainEntries(new[] { new Entry("E") });
        MatchNetworkParser.OperationBatchComplete();
        Assert.Equal(new[] { "queue: E" }, Spoken());
        EndMatch();
    }

    [Fact] // M6: the versus screen announces both players; fewer than two entries says nothing.
    public void MatchIntroAnnouncesBothPlayers()
    {
        var vs = Root("Versus").AddComponent<VersusScreenController>();
        Set(vs, "opponentCatchphrase", Loc(vs.gameObject, "Water is best!"));
        Set(vs, "playerCatchphrase", Loc(vs.gameObject, " I choose you! "));
        // With isPlayer1 false, playerDetails[0] is the opponent, so Misty is named; the "{3}"
        // suffix is not spoken and the player's catchphrase is trimmed.
        NetworkMatchController.isPlayer1 = false;
        NetworkMatchController.playerDetails = new[] { new PlayerDetails { playerName = "Misty{3}" }, new PlayerDetails { playerName = "Ash" } };
        vs.LoadMatchInfo();
        Assert.Equal(new[] { "queue: Versus Misty. Water is best!. I choose you!" }, Spoken());
        // A single PlayerDetails entry makes LoadMatchInfo say nothing; playerDetails is cleared
        // before the assertion, so a failure leaves it null too.
        NetworkMatchController.playerDetails = new[] { new PlayerDetails { playerName = "Misty" } };
        vs.LoadMatchInfo();
        NetworkMatchController.playerDetails = null;
        Assert.Empty(Spoken());
    }

    [Fact] // Ranked intro: each side's league, rank and points; the top league reads Elo, a rank named like its league once.
    public void MatchIntroReadsRanksInRankedMatches()
    {
        LocalizationManager.Instance = new LocalizationManager { strings = { ["lg_p"] = "Poke", ["rk_g"] = "Great", ["lg_m"] = "Master" } };
        var cfg = new SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent.LeagueConfigContent();
        // Poke's one rank tops out at 1000 exp, so the opponent's 500 falls in Poke/Great while
        // Ash's 5000 passes it and lands in Master.
        cfg.leagueData.Add(new LeagueData { leagueName = "lg_p", rankData = { new RankData { rankName = "rk_g", expLimit = 1000 } } });
        // This rank shares its league's id "lg_m", so "Master" is expected once, not twice.
        cfg.leagueData.Add(new LeagueData { leagueName = "lg_m", rankData = { new RankData { rankName = "lg_m", expLimit = 9999 } } });
        HUBLeagueTowerController.seasonConfigContent = new SeasonConfigContent { leagueConfigContent = cfg };
        NetworkMatchController.gameplayType = MatchLogic.GameplayType.Ranked;
        NetworkMatchController.isPlayer1 = true;
        // isPlayer1 is true, so index 1 is the opponent; its empty name reads as "Opponent" and it
        // is announced first. Master is the top league, so Ash is read with 1500 Elo instead of
        // rank points.
        NetworkMatchController.playerDetails = new[] { new PlayerDetails { playerName = "Ash", playerExp = 5000, competitiveElo = 1500 }, new PlayerDetails { playerName = "", playerExp = 500 } };
        Root("Versus").AddComponent<VersusScreenController>().LoadMatchInfo();
        // Every static is reset before the assertion, so a failed comparison does not leak ranked
        // state into other tests.
        NetworkMatchController.gameplayType = default; NetworkMatchController.playerDetails = null;
        HUBLeagueTowerController.seasonConfigContent = null; LocalizationManager.Instance = null;
        Assert.Equal(new[] { "queue: Versus Opponent, Poke, Great, 500 rank points. You, Master, 1500 Elo" }, Spoken());
    }

    [Fact] // M7: point gains and the rank-up milestone are announced; no gain says nothing.
    public void RankUpAnnouncesPointsAndMilestone()
    {
        LocalizationManager.Instance = new LocalizationManager { strings = { ["rank_m7"] = "Ultra Ball" } };
        var anim = Rank("Rank up!", "rank_m7");
        // 135 - 120 gives "Plus 15 rank points, 135 total"; the second call, with no gain, adds
        // nothing.
        anim.AnimateToExp(120, 135);
        anim.AnimateToExp(135, 135);
        // RANK_UP queues the message and then the rank name from the cached "rank_m7".
        anim.Play(RankedAnimController.Mode.RANK_UP);
        LocalizationManager.Instance = null;
        Assert.Equal(new[] { "speak: Plus 15 rank points, 135 total", "queue: Rank up!, Ultra Ball" }, Spoken());
    }

    [Fact] // M8: the tutorial's highlighted control is a one-item list when no screen is active; Enter clicks it.
    public void TutorialFocusPresentedAsOneItemListWithoutAScreen()
    {
        int clicks = 0;
        var root = Root("FTUE");
        var next = Button(root, "NextButton", "Next", () => clicks++);
        var menu = Tutorial(root);
        menu.previousElement = new PreviousElementData { elements = new List<Selectable> { next } };
        // No screen is active, so the highlighted Next button becomes a one-item list under
        // "Tutorial".
        Frame();
        Assert.Equal(new[] { "speak: Tutorial", "queue: Next, 1 of 1" }, Spoken());
        Frame(KeyCode.Return);
        Assert.Equal(1, clicks);
        // Once the overlay is up, Enter goes to it and not to the tutorial button, so clicks stays
        // at 1; the overlay's announcement is discarded first.
        var (panel, _) = BattleRequest();
        Spoken();
        Frame(KeyCode.Return);
        Assert.Equal(1, clicks);
        // The test runs two frames after closing before it expects the tutorial list to be
        // announced again.
        panel.Close(); Frame(); Frame();
        Assert.Equal(new[] { "speak: Tutorial", "queue: Next, 1 of 1" }, Spoken());
        // Unfocus and the null singleton leave no tutorial state for later tests.
        menu.Unfocus(); menu.previousElement = null;
        ManagerSingleton<FTUEManager>.instance = null;
    }

    [Fact] // Tutorial focus: a highlighted toggle is ticked in radio mode; a hidden control or a stopped tutorial presents nothing.
    public void TutorialFallbackTicksAToggleAndSkipsHiddenOrStopped()
    {
        var root = Root("FTUE");
        var menu = Tutorial(root);
        var hidden = Button(root, "Hidden", "Hidden");
        // An inactive highlighted control gives no announcement at all.
        hidden.gameObject.SetActive(false);
        menu.previousElement = new PreviousElementData { elements = new List<Selectable> { hidden } };
        Frame();
        Assert.Empty(Spoken());
        var agree = Add<Toggle>(root, "Agree");
        Text(agree.gameObject, "Text", "Agree");
        menu.previousElement = new PreviousElementData { elements = new List<Selectable> { agree } };
        // The toggle's first announcement is discarded, so only Enter's result is checked: the
        // toggle ends up on and is spoken as "checked".
        Frame(); Spoken();
        Frame(KeyCode.Return);
        Assert.True(agree.isOn);
        Assert.Equal(new[] { "speak: Agree, checked, 1 of 1" }, Spoken());
        // With the strategy stopped, a newly highlighted button is ignored.
        ManagerSingleton<FTUEManager>.instance.GuidedBehaviorSet.RunningStrategy.IsRunning = false;
        menu.previousElement = new PreviousElementData { elements = new List<Selectable> { Button(root, "Next", "Next") } };
        Frame();
        Assert.Empty(Spoken());
        menu.Unfocus();
        ManagerSingleton<FTUEManager>.instance = null;
    }

    [Fact] // M9 P: the hub's currency balances, one per type, left to right, markup dropped; hidden ones skipped.
    public void CurrencyKeyReadsTheHubBalances()
    {
        var hub = Root("Hub");
        // The bold tags around 30 are dropped. Coins, further left, are read before Crystals at x
        // 200.
        Currency(hub, CurrencyType.CURRENCY_TYPE_CRYSTALS, "<b>30</b>", 200);
        Currency(hub, CurrencyType.CURRENCY_TYPE_COINS, "1,250", 100);
        // A second Coins display sits further left than the first, yet the test expects only the
        // "1,250" one to be read, since each type is read once.
        Currency(hub, CurrencyType.CURRENCY_TYPE_COINS, "999", 50);
        // The hidden Tokens display is left out of the announcement.
        Currency(hub, CurrencyType.CURRENCY_TYPE_TOKENS, "7", 0).gameObject.SetActive(false);
        Frame(KeyCode.P);
        Assert.Equal(new[] { "speak: 1,250 Coins, 30 Crystals" }, Spoken());
    }

    [Fact] // M9 N: the player's name is spoken and copied on a listed screen, and nowhere else.
    public void NameKeyReadsAndCopiesThePlayerNameOnListedScreens()
    {
        NetworkProfile.playerName = " Ash ";
        // No listed screen is active yet, so N says nothing.
        Frame(KeyCode.N);
        Assert.Empty(Spoken());
        var (panel, _) = BattleRequest();
        Spoken();
        Frame(KeyCode.N);
        // The name is trimmed both when spoken and when copied to the system clipboard.
        Assert.Equal(new[] { "speak: Ash, copied to clipboard" }, Spoken());
        Assert.Equal("Ash", GUIUtility.systemCopyBuffer);
        panel.Close(); Frame();
        NetworkProfile.playerName = null;
    }

    [Fact] // M9 1-9: the nth enabled nav tab in reading order is clicked; the current one is announced; no tab, nothing.
    public void DigitKeysPickTheNthEnabledNavTab()
    {
        var clicked = new List<string>();
        var top = Root("HUBTop").AddComponent<HUBTopController_L>();
        var tabs = new List<PersistentNavButtonGroup>();
        // Reading order follows x: Home 100, Hidden 150, Decks 200, Shop 300.
        foreach (var (name, x) in new[] { ("Shop", 300f), ("Home", 100f), ("Decks", 200f), ("Hidden", 150f) })
        {
            var g = Add<PersistentNavButtonGroup>(top.gameObject, name + "Group");
            g.navButton = Button(g.gameObject, name, name, () => clicked.Add(name));
            g.transform.position = new Vector3(x, 0, 0);
            tabs.Add(g);
        }
        tabs[1].isOn = true;
        // With Hidden's button inactive, the enabled tabs are Home, Decks and Shop, so 2 clicks
        // Decks, keypad 3 clicks Shop, and 4 finds no tab.
        tabs[3].navButton.gameObject.SetActive(false);
        Set(top, "persistentNavButtons", tabs);
        Frame(KeyCode.Alpha2);
        Frame(KeyCode.Keypad3);
        Frame(KeyCode.Alpha4);
        Assert.Equal(new[] { "Decks", "Shop" }, clicked);
        // Home is already on, so 1 announces it as selected.
        Frame(KeyCode.Alpha1);
        Assert.Equal(new[] { "speak: Home, selected" }, Spoken());
    }

    [Fact] // Hotkeys: nothing while a text field is selected; a tab that cannot be clicked is announced instead.
    public void HotkeysSilentWhileTypingAndUnclickableTabAnnounced()
    {
        var hub = Root("Hub");
        Currency(hub, CurrencyType.CURRENCY_TYPE_COINS, "5", 0);
        var top = hub.AddComponent<HUBTopController_L>();
        var tab = Add<PersistentNavButtonGroup>(hub, "ShopGroup");
        tab.navButton = Button(tab.gameObject, "Shop", "Shop");
        tab.navButton.interactable = false;
        Set(top, "persistentNavButtons", new List<PersistentNavButtonGroup> { tab });
        // While a TMP input field is selected, P and 1 are both silent.
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Add<TMP_InputField>(hub, "Search").gameObject);
        Frame(KeyCode.P); Frame(KeyCode.Alpha1);
        Assert.Empty(Spoken());
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        // With the selection cleared, the non-interactable tab is announced as unavailable.
        Frame(KeyCode.Alpha1);
        Assert.Equal(new[] { "speak: Shop, unavailable" }, Spoken());
    }

    /// <summary>
    /// Implements only the two strings the battle log reads; display defaults to null for entries
    /// that have plain text only.
    /// </summary>
    private sealed class Entry : IBattleLogMainEntryData
    {
        public Entry(string plain, string display = null) { PlainTextDisplayString = plain; DisplayString = display; }
        public string DisplayString { get; }
        public string PlainTextDisplayString { get; }
    }

    /// <summary>
    /// Clears the animation flag and match info, then ends the batch so held lines are released,
    /// and discards that speech.
    /// </summary>
    private static void EndMatch()
    {
        MatchNetworkParser.performingAnimations = false;
        NetworkMatchController.currentMatchInfo = null;
        MatchNetworkParser.OperationBatchComplete();
        ModHarness.TakeSpoken();
    }

    /// <summary>
    /// Runs a frame after setting the flag so the mod sees the focus change.
    /// </summary>
    private static void Focus(bool on) { Application.isFocused = on; Frame(); }

    private static LocText Loc(GameObject parent, string text)
    {
        var t = Add<LocText>(parent, "Loc");
        t.CurrentText = text;
        return t;
    }

    /// <summary>
    /// A null message leaves messageTxt unset; the rank data carries only the id that the
    /// localization lookup uses.
    /// </summary>
    private RankedAnimController Rank(string message, string rankId)
    {
        var anim = Root("RankedAnim").AddComponent<RankedAnimController>();
        if (message != null) Set(anim, "messageTxt", Loc(anim.gameObject, message));
        Set(anim, "_newRankData", new RankData { rankName = rankId });
        return anim;
    }

    /// <summary>The battle-request overlay ("Battle request", one of N's screens) with a deck name and a Send button, opened.</summary>
    private (SendJoinMatchOverlayScreenGroup, TMP_Text) BattleRequest()
    {
        // Send is the overlay's only button, which is why announcements read "1 of 1". Activate
        // and one frame produce the opening announcement before the fixture is returned.
        var panel = Root("SendJoinMatch").AddComponent<SendJoinMatchOverlayScreenGroup>();
        var deck = Text(panel.gameObject, "DeckName", "Blaze");
        Set(panel, "deckNameText", deck);
        Button(panel.gameObject, "SendButton", "Send");
        panel.Activate();
        Frame();
        return (panel, deck);
    }

    /// <summary>
    /// Registers the manager as the FTUEManager singleton with a running strategy; callers null the
    /// singleton when they finish.
    /// </summary>
    private MenuButtonController Tutorial(GameObject root)
    {
        var mgr = root.AddComponent<FTUEManager>();
        mgr.GuidedBehaviorSet = new GuidedBehaviorSet { RunningStrategy = new GuidedBehaviorRunningStrategy { IsRunning = true } };
        ManagerSingleton<FTUEManager>.instance = mgr;
        return root.AddComponent<MenuButtonController>();
    }

    /// <summary>
    /// Places the display at the given x, which sets its reading order, and gives it the "mainHub"
    /// group and a LocText holding the amount.
    /// </summary>
    private static CurrencyDisplay Currency(GameObject hub, CurrencyType type, string amount, float x)
    {
        var d = Add<CurrencyDisplay>(hub, type.ToString());
        d.group = "mainHub";
        d.currencyType = type;
        d.transform.position = new Vector3(x, 0, 0);
        Set(d, "currencyText", Loc(d.gameObject, amount));
        return d;
    }
}
