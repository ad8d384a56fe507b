using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using TMPro;
using TPCI.Localization;
using TPCI.Rainier.FTUE;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MatchScreensTests : MainModTest
{
    private readonly int _logStart = ModHarness.LogText.Length;

    [Fact] // MulliganRevealScreen: Open(name, mulligans, onComplete) speaks who took how many and the cards.
    public void MulliganRevealSpeaksPlayerCountAndCards()
    {
        var mgr = Board(("e1", "Pikachu"), ("e2", "Potion"));
        var overlay = Root("Mulligan").AddComponent<MulliganDisplayOverlay>();
        overlay.Open("ASHLEY", new List<MulliganController.Mulligan> { new() { cardEntityIds = new List<string> { "e1", "e2" } }, new() { cardEntityIds = new List<string> { "x" } } }, null);
        Assert.Equal("speak: Mulligans. Ashley had to take 2 mulligans before drawing a Basic Pokémon. Mulligan 1: Pikachu, Potion. Mulligan 2: cards hidden", SpokenText());
    }

    [Fact] // FTUEBattleIntroScreen: ChangeBattleText shows the card, Up/Down walk its buttons, Enter plays, PlayBattle hands back.
    public void FtueBattleIntroReadsCardWalksButtonsAndHandsBack()
    {
        var root = Root("FTUE");
        var parts = root.AddComponent<FTUEManagerParts>();
        parts.battleCanvas = Child(root, "BattleCanvas");
        parts.battleCountText = Loc(parts.battleCanvas, "Count", "Battle 1");
        parts.battleText = Loc(parts.battleCanvas, "Body", "Beat the coach");
        bool played = false;
        parts.playButton = Button(parts.battleCanvas, "Play", "Play", () => played = true);
        parts.skipThisButton = Button(parts.battleCanvas, "SkipThis", "Skip this battle");
        parts.skipAllButton = Button(parts.battleCanvas, "SkipAll", "Skip all");
        parts.battleCanvas.SetActive(false);
        var mgr = root.AddComponent<FTUEManager>();
        mgr.CurrentParts = parts;
        FTUEManager.instance = mgr;
        mgr.ChangeBattleText();
        Frame();
        Assert.Equal("speak: Battle 1. Beat the coach | queue: Play, 1 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Skip this battle, 2 of 3", SpokenText());
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.Return);
        Assert.True(played);
        mgr.PlayBattle();
        Frame();
        Assert.True(Left("FTUEBattleIntro"));
    }

    [Fact] // MatchResultScreen: Show speaks the outcome, SetupAndShow the rewards, the stats page is walked, Enter returns.
    public void MatchResultSpeaksOutcomeRewardsStatsAndReturns()
    {
        var root = Root("Results");
        var overlay = root.AddComponent<MatchResultsScreenOverlay>();
        bool returned = false;
        var ret = Button(root, "ReturnButton", "Return to Main Menu", () => returned = true);
        ret.gameObject.SetActive(false);
        Set(overlay, "returnToMainMenuButton", ret);
        LocalizationManager.Instance = new LocalizationManager { strings = { ["end_prizes"] = "All prize cards taken" } };
        overlay.Show(true, "end_prizes");
        Frame();
        Assert.Equal("speak: You won. All prize cards taken", SpokenText());

        var view = Child(root, "Rewards").AddComponent<MatchRewardView>();
        Set(view, "playerXPCount", Loc(view.gameObject, "XP", "120"));
        Set(view, "rankXPCount", Loc(view.gameObject, "Rank", "15"));
        view.SetupAndShow();
        Assert.Equal("speak: Match rewards. Experience, 120. Rank points, 15", SpokenText());

        var stats = Child(root, "Stats").AddComponent<MatchResultsStats>();
        Set(stats, "headerText", Loc(stats.gameObject, "Header", "Match results"));
        var page = Child(stats.gameObject, "Mine").AddComponent<MatchResultsStatsPage>();
        Set(page, "playerNameDisplay", Loc(page.gameObject, "Name", "Ash"));
        var entry = Child(page.gameObject, "Damage").AddComponent<MatchResultsStatEntry>();
        Set(entry, "statNameDisplay", Loc(entry.gameObject, "N", "Total damage dealt"));
        Set(entry, "statCountDisplay", Loc(entry.gameObject, "C", "590"));
        Set(page, "totalDamageStat", entry);
        Set(stats, "playerStats", page);
        var friend = Button(root, "AddFriend", "Add friend");
        Set(Child(root, "Friend").AddComponent<AddFriendFromMatchResults>(), "_sendRequestButton", friend);
        ret.gameObject.SetActive(true);
        At(friend, 0, -50);
        stats.ShowStatsPage();
        Assert.Equal("speak: Match results. Ash: Total damage dealt 590 | queue: Return to Main Menu, 1 of 2", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Add friend, 2 of 2", SpokenText());
        stats.HideStatsPage();
        Frame();
        Frame(KeyCode.Return);
        Assert.True(returned);
        Object.Destroy(root);
        Frame();
        Assert.True(Left("Match result"));
    }

    [Fact] // BattleSettingsScreen: Escape on the board opens the menu; Left/Right change slider and dropdown, Space flips a toggle, Escape closes.
    public void BattleSettingsFromBoardChangesValuesAndCloses()
    {
        var mgr = Board(("e1", "Pikachu"));
        mgr.StartGame();
        Frame();
        var root = Root("BattleSettings");
        var settings = root.AddComponent<BattleSettings>();
        var slider = Add<Slider>(root, "MusicVolume");
        slider.value = 0.5f;
        var dd = Add<TMP_Dropdown>(root, "Speed");
        dd.options.AddRange(new[] { new TMP_Dropdown.OptionData("Normal"), new TMP_Dropdown.OptionData("Fast") });
        var toggle = Add<Toggle>(root, "AutoEndTurn");
        At(slider, 0, 100); At(dd, 0, 0); At(toggle, 0, -100);
        root.SetActive(false);
        Spoken();
        Frame(KeyCode.Escape);
        Assert.True(root.activeSelf);
        Assert.Equal("speak: Battle menu | queue: Music Volume, 50 percent, 1 of 3", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal(0.6f, slider.value, 3);
        Assert.Equal("speak: Music Volume, 60 percent, 1 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.LeftArrow);
        Assert.Equal(1, dd.value);
        Assert.Equal("speak: Speed, Normal, 2 of 3 | speak: Speed, Fast, 2 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Space);
        Assert.True(toggle.isOn);
        Assert.Equal("speak: Auto End Turn, unchecked, 3 of 3 | speak: checked", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        Assert.True(Left("Battle menu"));
        mgr.LoadEndBattleScreen();
        Frame();
    }

    // ---------- scene helpers ----------

    public override void Dispose()
    {
        FTUEManager.instance = null;
        LocalizationManager.Instance = null;
        base.Dispose();
    }

    private bool Left(string screen) => ModHarness.LogText.Substring(_logStart).Contains("Screen ← " + screen);

    private static void At(Component c, float x, float y) => c.transform.position = new Vector3(x, y, 0);

    private static LocText Loc(GameObject parent, string name, string text)
    {
        var t = Add<LocText>(parent, name);
        t.CurrentText = text;
        return t;
    }

    /// <summary>A match manager whose hand holds the given cards (entity id, name).</summary>
    private MatchManager Board(params (string id, string name)[] cards)
    {
        var root = Root("Match");
        var mgr = root.AddComponent<MatchManager>();
        var hand = Child(root, "Hand").AddComponent<BaseCardOwner>();
        foreach (var (id, name) in cards) hand.ownedCards.Add(Card(root, id, name));
        mgr.owners[default] = hand;
        return mgr;
    }

    private static Card3D Card(GameObject parent, string id, string name)
    {
        var c = Add<Card3D>(parent, name);
        c.entityID = id;
        c.cardInfo = new CardInfo { cardName = name };
        return c;
    }
}
