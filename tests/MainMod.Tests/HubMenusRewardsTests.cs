// The hub's overflow menu, settings, sub-overlays, reward overlays, league tower, learning lab and battle pass, shown as
// the game shows them and driven by keys through the started mod.
using System.Collections.Generic;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds a small scene from game components, sets private fields by name, then runs
/// frames with or without a key and compares the lines the mod said with the expected ones. Static
/// singletons set here (overlay manager, card database, FTUE manager, league config, gameplay type)
/// are put back at the end of the test or in Dispose, so they do not carry into the next test.
/// </summary>
public class HubMenusRewardsTests : MainModTest
{
    [Fact] // HUBOverflowMenuScreen: the menu speaks its rows (close chrome left out), arrows move, Enter clicks, Escape dismisses.
    public void OverflowMenuSpeaksRowsClicksAndDismisses()
    {
        // Menu gives the root a Close button that the spoken list leaves out, so the two buttons
        // added here are counted as "of 2".
        var menu = Menu(out var root);
        // Counts About presses so the test can prove that Enter clicks the focused row and not
        // some other button.
        int clicks = 0;
        Button(root, "About", "About", () => clicks++);
        Button(root, "Settings", "Settings");
        // The game's own activation call; the next Frame lets the mod find the menu and read its
        // title, then queue the first row after it.
        menu.OnOverlayGroupActivate();
        Frame();
        Assert.Equal(new[] { "speak: Menu", "queue: About, 1 of 2" }, Spoken());
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Settings, 2 of 2" }, Spoken());
        // Up goes back to About, so the Return that follows clicks the button whose action raises
        // clicks from 0 to 1.
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.Return);
        Assert.Equal(1, clicks);
        // The extra empty Frame gives the dismissal time to hide the root before the check.
        Frame(KeyCode.Escape);
        Frame();
        Assert.False(root.activeSelf);
        // Called only to drop any lines said so far, so the next check sees just what the arrow
        // key produces.
        Spoken();
        Frame(KeyCode.DownArrow);
        // With the menu closed, the arrow must say nothing, which shows the mod has let go of it.
        Assert.Empty(Spoken());
    }

    [Fact] // HUBOverflowSubOverlayScreen: About, Terms and Privacy open over the menu with title and body; Back or the game
    // closing them hands the menu back.
    public void SubOverlaysSpeakTitleBodyAndHandBackTheMenu()
    {
        // About's click runs the menu's own OnClickAbout, so Enter on that row opens the About
        // sub-overlay the way the game does.
        var menu = Menu(out var root);
        Button(root, "About", "About", menu.OnClickAbout);
        var mgr = Root("Overlays").AddComponent<OverlayManager>();
        Set(menu, "overlayManager", mgr);
        var groups = new List<OverlayScreenGroup>();
        // Each overlay is named after the menu field it fills, and its body text is that field
        // name plus " text", so the expected lines show which overlay was opened.
        foreach (var f in new[] { "_aboutController", "_tosController", "_privacyController" })
        {
            var g = Root(f);
            g.SetActive(false);
            Text(g, "Body", f + " text");
            Button(g, "Link", "Open page");
            groups.Add(g.AddComponent<OverlayScreenGroup>());
            Set(menu, f, groups[^1]);
        }
        menu.OnOverlayGroupActivate();
        Frame();
        // Drops the menu's opening lines so the check below starts at the About overlay.
        Spoken();
        // Return on About reads the overlay's title and body as one line, then queues its link as
        // the only row ("1 of 1").
        Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: About. _aboutController text", "queue: Open page, 1 of 1" }, Spoken());
        Frame(KeyCode.Escape);
        Assert.False(groups[0].gameObject.activeSelf);
        // Once About closes, the menu's About row comes back as a queued line, so the menu has
        // taken over again.
        Assert.Equal(new[] { "queue: About, 1 of 1" }, Spoken());
        menu.OnClickTOS();
        Frame();
        // SpokenText returns the same lines as Spoken, joined by " | " into one string.
        Assert.Equal("speak: Terms of Use. _tosController text | queue: Open page, 1 of 1", SpokenText());
        // Closing through the manager rather than by a key stands for the game closing the overlay
        // itself; the menu row must still come back.
        mgr.CloseOverlay(groups[1]);
        Frame();
        Assert.Equal(new[] { "queue: About, 1 of 1" }, Spoken());
        menu.OnClickPrivacyPolicy();
        // Privacy opens and Backspace is pressed in the same frame; the expected text shows the
        // overlay is read first, and Backspace then closes it like Back.
        Frame(KeyCode.Backspace);
        Assert.Equal("speak: Privacy Notice. _privacyController text | queue: Open page, 1 of 1 | queue: About, 1 of 1", SpokenText());
        menu.OnOverlayGroupDeactivate();
    }

    [Fact] // HUBSettingsScreen: the tabbed settings open on the Game panel's Sound section; Right moves a slider, Down the
    // next one and on into the languages (the current one said so), Tab the next section; Escape closes the overlay.
    public void SettingsSpeakSectionMoveSlidersAndClose()
    {
        // The mod looks these ids up through the localization manager; the spoken words come from
        // these texts, e.g. "Sound" for the section and "Game" for the tab.
        Loc("overflow_settings", "Settings"); Loc("settings_sound", "Sound"); Loc("settings_music", "Music");
        Loc("settings_sfx", "Effects"); Loc("global_back", "Back"); Loc("tab_game", "Game");
        Loc("settings_language", "Language"); Loc("lang_en", "English"); Loc("lang_fr", "French");
        var menu = Menu(out _);
        var mgr = Root("Overlays").AddComponent<OverlayManager>();
        var root = Root("SettingsOverlay");
        root.SetActive(false);
        // OnClickSettings opens this group here; the later settings test fills
        // _oldSettingsController instead, and that overlay is read as well.
        Set(menu, "_newSettingsController", root.AddComponent<OverlayScreenGroup>());
        Button(root, "BackButton", "Back");
        var tabbed = Add<HUBTabbedSettingsController>(root, "Tabs");
        var tab = Add<PageDragTab>(tabbed.gameObject, "GameTab");
        // The tab's toggle is on, so the tab is read as "selected" when Tab reaches it.
        tab.toggle = tab.gameObject.AddComponent<Toggle>();
        tab.toggle.isOn = true;
        var label = Add<LocText>(tab.gameObject, "Label");
        // Points the label at the "tab_game" entry, which supplies the spoken tab name "Game".
        label.resourceId = "tab_game";
        Set(tab, "locTextObj", label);
        var panel = Add<HUBOverflowSettingsController>(root, "GamePanel");
        // The current type and the two maps both tie Game to this tab and this panel, so the mod
        // reads GamePanel as the visible panel.
        Set(tabbed, "_currentSettingsType", HUBTabbedSettingsController.SettingsType.Game);
        Set(tabbed, "_options", new Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab> { [HUBTabbedSettingsController.SettingsType.Game] = tab });
        Set(tabbed, "_panels", new Dictionary<HUBTabbedSettingsController.SettingsType, GameObject> { [HUBTabbedSettingsController.SettingsType.Game] = panel.gameObject });
        // Music at y 100 sits above Effects at y 50, so Music is "1 of 2"; the values 0.5 and 1
        // are read as 50 and 100 percent.
        Set(panel, "_musicSlider", Slider(panel.gameObject, "Music", 0.5f, 100));
        Set(panel, "_sfxSlider", Slider(panel.gameObject, "Sfx", 1f, 50));
        // The language buttons sit at y 0 and -50, below both sliders, so English comes before
        // French in the Language section.
        foreach (var (tag, y) in new[] { ("en", 0), ("fr", -50) })
        {
            var lb = Add<LanguageSelectionButton>(panel.gameObject, "Lang" + tag);
            (lb.localeLabel, lb.localeTag) = ("lang_" + tag, tag);
            Set(lb, "_myButton", lb.gameObject.AddComponent<Button>());
            lb.transform.localPosition = new Vector3(0, y, 0);
        }
        // Opens the overlay through the manager; the first frame reads the title, then queues the
        // section name and the first slider.
        menu.OnClickSettings(mgr);
        Frame();
        Assert.Equal(new[] { "speak: Settings", "queue: Sound", "queue: Music, 50 percent, 1 of 2" }, Spoken());
        // The expected line shows that one Right press takes Music from 50 to 60 percent.
        Frame(KeyCode.RightArrow);
        Assert.Equal(new[] { "speak: Music, 60 percent, 1 of 2" }, Spoken());
        // Of the three Downs, the first reaches Effects, the second crosses into Language (section
        // title said, English queued), and the third reaches French.
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow); Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Effects, 100 percent, 2 of 2", "speak: Language", "queue: English, current, 1 of 2", "speak: French, 2 of 2" }, Spoken());
        // The first Tab goes to the section holding only Back ("1 of 1"); the second reaches the
        // tab row.
        Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Back, 1 of 1" }, Spoken());
        Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Game, selected, 1 of 1" }, Spoken());
        // Escape closes the overlay; the Tab after it must say nothing.
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        Frame(KeyCode.Tab);
        Assert.Empty(Spoken());
    }

    [Fact] // NewsOverlayScreen: each page is read with its count, title and body; Right/Left turn pages, Enter on the last
    // page closes the overlay.
    public void NewsReadsPagesTurnsThemAndClosesOnTheLast()
    {
        var root = Root("News");
        root.SetActive(false);
        var news = root.AddComponent<TPCI.UI.News.NewsOverlay>();
        // Two pages give the "Page n of 2" prefix.
        news.TotalPageCount = 2;
        Set(news, "headerLoc", Lt(root, "Header", "Patch notes"));
        // The page is given as a Transform; the text under it is read after the header.
        Set(news, "newsPage", Text(root, "Page", "New cards arrive").transform);
        // The close button has no click action here; its text is added only when the last page is
        // read.
        Set(news, "closeButton", Button(root, "Close", "Got it"));
        news.Activate();
        Frame();
        Assert.Equal(new[] { "speak: Page 1 of 2. Patch notes. New cards arrive" }, Spoken());
        // The page turn is read on the frame after the key, hence the empty Frame.
        Frame(KeyCode.RightArrow);
        Frame();
        Assert.Equal(new[] { "speak: Page 2 of 2. Patch notes. New cards arrive. Got it" }, Spoken());
        // Left goes back to page 1, and Return on page 1 turns to page 2 rather than closing, as
        // the two expected lines show.
        Frame(KeyCode.LeftArrow);
        Frame(KeyCode.Return);
        Frame();
        Assert.Equal(new[] { "speak: Page 1 of 2. Patch notes. New cards arrive", "speak: Page 2 of 2. Patch notes. New cards arrive. Got it" }, Spoken());
        // Return on the last page closes the overlay even though the close button was given no
        // action in this test.
        Frame(KeyCode.Return);
        Assert.False(root.activeSelf);
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // GiftOverlayScreen: the popup reads its titles, gift and reward count; Up/Down step the lines, Enter claims.
    public void GiftReadsItsLinesAndEnterClaims()
    {
        var root = Root("Gift");
        root.SetActive(false);
        var gift = root.AddComponent<GiftGrantingOverlay>();
        Set(gift, "superTitleLoc", Lt(root, "Super", "A gift for you"));
        Set(gift, "titleLoc", Lt(root, "Title", "Welcome back"));
        Set(gift, "giftNameLoc", Lt(root, "Name", "Pikachu sleeve"));
        // Two children under the reward holder give "2 rewards".
        var holder = Child(root, "Rewards");
        Child(holder, "R1"); Child(holder, "R2");
        Set(gift, "rewardHolder", holder.transform);
        // The claim button runs the game's own OnDeActivate, so Enter closes the popup through
        // that path.
        Set(gift, "claimButton", Button(root, "Claim", "Claim", gift.OnDeActivate));
        gift.ActivateGiftPopup();
        Frame();
        Assert.Equal(new[] { "speak: A gift for you. Welcome back. Pikachu sleeve. 2 rewards" }, Spoken());
        // The first line read is the whole popup; the first Down lands on the first line, the
        // second on the next, and Up goes back.
        Frame(KeyCode.DownArrow); Frame(KeyCode.DownArrow); Frame(KeyCode.UpArrow);
        Assert.Equal(new[] { "speak: A gift for you", "speak: Welcome back", "speak: A gift for you" }, Spoken());
        Frame(KeyCode.Return);
        Assert.False(root.activeSelf);
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // RewardOverlayScreen: a content overlay reads its title, count and reward slots, then its buttons; a textless
    // button reads "Close"; Enter on OK runs the game's CloseScreen.
    public void RewardOverlayReadsTitleRewardsAndClosesThroughItsButton()
    {
        var root = Root("RewardOverlays");
        root.SetActive(false);
        var ctrl = root.AddComponent<RewardOverlaysController>();
        // A content overlay with a title, a count label and a slot holder, each read in that
        // order.
        var ov = Add<ContentItemRewardOverlay>(root, "NewItems");
        ov.titleTxt = Lt(ov.gameObject, "Title", "New Items");
        ov.contentCountTxt = Lt(ov.gameObject, "Count", "3 items");
        ov.rewardHolder = Child(ov.gameObject, "Slots").transform;
        // Slot counts 2 and 1 give "card sleeve times 2" and plain "deck"; a count of 1 adds no
        // "times".
        Slot(ov.rewardHolder.gameObject, SharedLogicUtils.source.DataTypes.ItemData.ItemType.Sleeve, 2);
        Slot(ov.rewardHolder.gameObject, SharedLogicUtils.source.DataTypes.ItemData.ItemType.Deck, 1);
        // OK at y -100 sits below X at the origin, so X is row 1 and OK is row 2; OK's click is
        // the controller's CloseScreen.
        Button(ov.gameObject, "OK", "OK", ctrl.CloseScreen).transform.localPosition = new Vector3(0, -100, 0);
        // X has no text, so it is read as "Close".
        Button(ov.gameObject, "X");
        // The controller's active overlay and the manager's current overlay both point at this
        // overlay before ActivateCustomView runs.
        ctrl.activeOverlay = ov;
        Manager().currentOverlay = ov;
        ctrl.ActivateCustomView();
        Frame();
        Assert.Equal(new[] { "speak: New Items, 3 items, card sleeve times 2, deck", "queue: Close, 1 of 2" }, Spoken());
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: OK, 2 of 2" }, Spoken());
        // Return on OK runs CloseScreen, which deactivates the root; the Up after that must be
        // silent.
        Frame(KeyCode.Return);
        Assert.False(root.activeSelf);
        Frame(KeyCode.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // SeasonResetOverlayScreen: the season-end overlay reads title, league, trophies and rewards, then Continue;
    // it leaves once the overlay is no longer the current one.
    public void SeasonResetReadsTheSeasonAndLeavesWhenClosed()
    {
        var root = Root("SeasonEnd");
        var setter = root.AddComponent<SeasonEndRewardsSetter>();
        // The overlay is a child of the setter's object and starts inactive; the setter reaches it
        // through screenOverlays.
        var ov = Add<OverlayScreenGroup>(root, "SeasonResetOverlay");
        ov.gameObject.SetActive(false);
        setter.screenOverlays = new ScreenOverlays { seasonResetOverlay = ov };
        Set(setter, "titleLoc", Lt(ov.gameObject, "Title", "Season over"));
        Set(setter, "leagueNamePlate", Lt(ov.gameObject, "League", "Great League"));
        Set(setter, "seasonRankNewTrophyCount", Lt(ov.gameObject, "Trophies", "3 trophies"));
        var holder = Child(ov.gameObject, "Rewards");
        // A Content slot with count 4 is read as "booster pack times 4".
        Slot(holder, SharedLogicUtils.source.DataTypes.ItemData.ItemType.Content, 4);
        Set(setter, "rewardHolder", holder.transform);
        int pressed = 0;
        // Counts Continue presses to show when Enter still reaches the button.
        Set(setter, "continueButton", Button(ov.gameObject, "Continue", "Continue", () => pressed++));
        var mgr = Manager();
        mgr.currentOverlay = ov;
        setter.OpenSeasonResetOverlay();
        Frame();
        Assert.Equal(new[] { "speak: Season over, Great League, 3 trophies, booster pack times 4", "queue: Continue, 1 of 1" }, Spoken());
        Frame(KeyCode.Return);
        Assert.Equal(1, pressed);
        mgr.CloseOverlay(ov);
        Frame();
        Frame(KeyCode.Return);
        // After the manager closes the overlay, Return no longer presses Continue: the count stays
        // at 1 and nothing is said.
        Assert.Equal(1, pressed);
        Assert.Empty(Spoken());
    }

    [Fact] // ItemGrantScreen: each granted item is announced (a card with "New" and its detail lines), Right reaches Collect
    // All, Enter presses it, the totals are read and Enter closes them.
    public void ItemGrantAnnouncesItemsCollectsAllAndClosesTheTotals()
    {
        // A database with one trainer card, "potion"; the singleton is cleared at the end of the
        // test.
        var db = CardDatabase.DataAccess.CardDatabaseManager.instance = Root("Db").AddComponent<CardDatabase.DataAccess.CardDatabaseManager>();
        var potion = new CardDatabase.DataAccess.CardDataRow { LocalizedCardName = "Potion", Category = CardDatabase.DataAccess.CardCategory.Trainer };
        // This action info gives the card's detail line "Heal. Heal 30 damage.".
        potion.actionInfos.Add(new CardDatabase.DataAccess.CardDataRow.ActionInfo { LocalizedName = "Heal", LocalizedDescription = "Heal 30 damage." });
        db.cards["potion"] = potion;
        var root = Root("ItemGrant");
        root.SetActive(false);
        var grant = root.AddComponent<ContentItemGrantingOverlay>();
        // The sleeve reward is read from its UI title and footer as "Pikachu sleeve, Card sleeve".
        var sleeve = Add<ContentItemRewardController>(root, "Sleeve");
        var ui = Add<ContentItemRewardUI>(sleeve.gameObject, "UI");
        Set(ui, "titleTxt", Text(ui.gameObject, "Title", "Pikachu sleeve"));
        Set(ui, "footerTxt", Text(ui.gameObject, "Footer", "Card sleeve"));
        Set(sleeve, "ui", ui);
        var card = Add<ContentItemRewardController>(root, "Card");
        // isNewCard puts "New" before the card's name; clientId looks the card up in the database
        // above.
        Set(card, "itemData", new GrantedItem { clientId = "potion", isNewCard = true });
        var results = Add<ContentItemResultsDisplay>(root, "Results");
        // The results stay hidden until Collect All's action shows them; the totals are read only
        // after that.
        results.gameObject.SetActive(false);
        Set(grant, "resultsDisplay", results);
        Set(results, "cardsCollectedContainer", Child(results.gameObject, "Cards"));
        // The count text "12" becomes "Total collected: 12 cards".
        Set(results, "cardCountTxt", Text(results.gameObject, "Count", "12"));
        grant.collectAllButton = Button(root, "CollectAll", "Collect All", () => results.gameObject.SetActive(true));
        grant.currentItem = sleeve;
        grant.Activate();
        Frame();
        Assert.Equal(new[] { "speak: Pikachu sleeve, Card sleeve" }, Spoken());
        grant.currentItem = card;
        Frame();
        // Down reads the card's detail line and Up goes back to the card line.
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.UpArrow);
        Assert.Equal(new[] { "speak: New, Potion, Trainer", "speak: Heal. Heal 30 damage.", "speak: New, Potion, Trainer" }, Spoken());
        // Right leaves the item for Collect All; Return presses it and the next Frame reads the
        // totals.
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Frame();
        Assert.Equal(new[] { "speak: Collect All", "speak: Collected. Total collected: 12 cards. Done" }, Spoken());
        // Return on the totals closes the overlay.
        Frame(KeyCode.Return);
        Assert.False(root.activeSelf);
        CardDatabase.DataAccess.CardDatabaseManager.instance = null;
    }

    [Fact] // LeagueTowerScreen: the tower reads the season, timer and rank, lands on the current rank; Right/Left walk the
    // ladder, Up reaches the header buttons; a popup over it gives the focus back; Tab cycles to the ladder;
    // OnDeactivate hands the router back.
    public void LeagueTowerReadsSeasonWalksTheLadderAndHeader()
    {
        // Worked case: with exp 150 and rank limits 100, 200 and 300, the expected lines put the
        // player in Great 2 with 50 points to the next rank (200 minus 150), Great 1 achieved and
        // Ultra 1 locked.
        Loc("lg_great", "Great League"); Loc("lg_ultra", "Ultra League"); Loc("rk_g1", "Great 1"); Loc("rk_g2", "Great 2"); Loc("rk_u1", "Ultra 1");
        var lc = new SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent.LeagueConfigContent();
        lc.leagueData.Add(League("lg_great", ("rk_g1", 100u), ("rk_g2", 200u)));
        lc.leagueData.Add(League("lg_ultra", ("rk_u1", 300u)));
        // A static the tower reads its leagues from; cleared at the end of the test together with
        // the exp.
        HUBLeagueTowerController.seasonConfigContent = new SeasonConfigContent { leagueConfigContent = lc };
        RainierClientSDK.source.SeasonRank.SeasonRank.exp = 150;
        var root = Root("LeagueTower");
        root.SetActive(false);
        var tower = root.AddComponent<HUBLeagueTowerController>();
        Set(tower, "seasonTitleText", Lt(root, "Title", "Season 3"));
        var timer = Add<TimeLeftDisplay>(root, "Timer");
        Set(tower, "seasonTimer", timer);
        Set(timer, "timeLeftText", Lt(timer.gameObject, "Left", "5 days"));
        // Info sits at the origin and Back at x 100, so the header reads "Season information, 1 of
        // 2" then "Back, 2 of 2".
        Button(root, "InfoButton");
        Button(root, "BackButton").transform.localPosition = new Vector3(100, 0, 0);
        Button(Add<LeagueRankGroupParts>(root, "Rank").gameObject, "RankButton");
        // The tower's own activation call, given null; the first frame reads the season line and
        // lands on the current rank.
        tower.OnActivate(null);
        Frame();
        Assert.Equal(new[] { "speak: League tower. Season 3. 5 days. Great League, Great 2, 150 rank points, 50 points to next rank",
            "queue: Great League, Great 2, 200 points, current rank, 2 of 3" }, Spoken());
        // Four presses give three lines: the second Right at the top rung says nothing, so the
        // ladder stops at its ends and does not wrap.
        Frame(KeyCode.RightArrow); Frame(KeyCode.RightArrow); Frame(KeyCode.LeftArrow); Frame(KeyCode.LeftArrow);
        Assert.Equal(new[] { "speak: Ultra League, Ultra 1, 300 points, locked, 3 of 3", "speak: Great League, Great 2, 200 points, current rank, 2 of 3",
            "speak: Great League, Great 1, 100 points, achieved, 1 of 3" }, Spoken());
        // Up leaves the ladder for the header buttons, and Right steps to Back.
        Frame(KeyCode.UpArrow); Frame(KeyCode.RightArrow);
        Assert.Equal(new[] { "speak: League options", "queue: Season information, 1 of 2", "speak: Back, 2 of 2" }, Spoken());
        // A gift popup over the tower takes the focus; after its OnDeActivate the focus returns to
        // Back, where it was.
        var gift = Root("Gift").AddComponent<GiftGrantingOverlay>();
        Set(gift, "titleLoc", Lt(gift.gameObject, "Title", "A gift"));
        gift.ActivateGiftPopup();
        gift.OnDeActivate();
        // Tab then cycles to the ladder, landing on Great 1 where the ladder's position was left.
        Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: A gift", "speak: Back, 2 of 2", "speak: Great League, Great 1, 100 points, achieved, 1 of 3" }, Spoken());
        // The game's deactivation hands control back, so the Left that follows must be silent.
        tower.OnDeactivate(null);
        Frame(KeyCode.LeftArrow);
        Assert.Empty(Spoken());
        HUBLeagueTowerController.seasonConfigContent = null;
        RainierClientSDK.source.SeasonRank.SeasonRank.exp = 0;
    }

    private static SharedLogicUtils.source.DataTypes.RankProgression.DataObjects.LeagueData League(string name, params (string rank, uint exp)[] ranks)
    {
        var l = new SharedLogicUtils.source.DataTypes.RankProgression.DataObjects.LeagueData { leagueName = name };
        foreach (var (rank, exp) in ranks) l.rankData.Add(new SharedLogicUtils.source.DataTypes.RankProgression.DataObjects.RankData { rankName = rank, expLimit = exp });
        return l;
    }

    [Fact] // HUBExpansionChallengeScreen: the pass reads its status and lands on the daily quests; Down crosses into the
    // rewards (collect all, then tiers with reward and state), Enter claims a tier, Tab reaches the top bar and header;
    // Back presses the top bar's menu button (HUBOverflowMenuScreen.TryOpen), dismissing the menu hands the pass back.
    public void BattlePassReadsStatusQuestsAndTiers()
    {
        Loc("sleeve_pika", "Pikachu sleeve");
        var root = Root("BattlePass");
        root.SetActive(false);
        var bp = root.AddComponent<HUBExpansionChallengeScreenController>();
        // The timer, rank and exp labels give "ends in 3 days, level 4, 200 of 1000 experience".
        bp.header = new ExpansionChallengeHeaderView { timeLeft = Add<TimeLeftDisplay>(root, "Timer") };
        Set(bp.header.timeLeft, "timeLeftText", Lt(bp.header.timeLeft.gameObject, "Left", "3 days"));
        bp.exp = new ExpProgressView { rankText = Lt(root, "Rank", "4"), expText = Lt(root, "Exp", "200/1000") };
        // At y 300 the info button is above the quests (y 200) and the tiers (below 0), which sets
        // the vertical order of the sections.
        Button(root, "InfoButton").transform.localPosition = new Vector3(0, 300, 0);
        bp.quests = Add<TPCI.Rainier.BattlePass.DailyQuestsController>(root, "Quests");
        var quest = Add<DailyQuestPanelParts>(bp.quests.gameObject, "QuestA");
        Set(bp.quests, "questPanelA", quest);
        // A single quest panel; its progress "1/3" is read as "1 of 3" and its 500 as "reward 500
        // experience".
        Set(quest, "_fullPanelButton", Button(quest.gameObject, "Full"));
        Set(quest, "questDescriptionText", Lt(quest.gameObject, "Desc", "Win 3 battles"));
        Set(quest, "questProgressText", Lt(quest.gameObject, "Progress", "1/3"));
        Set(quest, "xpRewardAmountText", Lt(quest.gameObject, "Xp", "500"));
        bp.quests.transform.localPosition = new Vector3(0, 200, 0);
        bp.tiers = Add<TPCI.Rainier.BattlePass.ExpansionChallengeTiersController>(root, "Tiers");
        var holder = Child(bp.tiers.gameObject, "CollectAll");
        Set(bp.tiers, "collectAllHolder", holder);
        // The button in the collect-all holder becomes the first reward row, "Collect all rewards,
        // 1 of 3".
        Button(holder, "Btn", "Collect");
        bp.tiers.Scroller = Add<EnhancedUI.EnhancedScroller.EnhancedScroller>(bp.tiers.gameObject, "Scroller");
        int claimed = 0;
        var views = new EnhancedUI.EnhancedScroller.EnhancedScrollerCellView[2];
        // Builds tiers 1 and 2 at y -100 and -200; each tier's reward amount equals its rank, so
        // tier 2 reads "times 2", and each reward button adds to claimed.
        for (int r = 1; r <= 2; r++)
        {
            var v = Add<ExpansionChallengeTierView>(bp.tiers.Scroller.gameObject, "Tier" + r);
            v.rank = r;
            v.indexTxt_Unlocked = Lt(v.gameObject, "Index", r.ToString());
            v.tierRewardController = new TierRewardController { RewardButton = Button(v.gameObject, "Reward", null, () => claimed++) };
            v.transform.localPosition = new Vector3(0, -100 * r, 0);
            bp.tiers.rankRewards[r] = new[] { new SharedLogicUtils.source.DataTypes.ItemData { itemType = SharedLogicUtils.source.DataTypes.ItemData.ItemType.Sleeve, contentLocId = "sleeve_pika", amount = r } };
            views[r - 1] = v;
        }
        // The scroller's active cells are these two views, which the mod reads as the tier rows.
        bp.tiers.Scroller.ActiveCellViews = new EnhancedUI.SmallList<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView> { Count = 2, data = views };
        // With highest unlocked rank 1, tier 1 is "ready to collect" and tier 2 is "locked".
        bp.serverData = new TPCI.Rainier.BattlePass.ExpansionChallengeServerData { highestUnlockedRank = 1, highestRedeemedRank = new RedeemedRank() };
        // A menu with one row, About, opened by the top bar's settings button below.
        var menu = Menu(out var menuRoot);
        Button(menuRoot, "About", "About");
        var bar = Root("TopBar").AddComponent<HUBTopController_L>();
        var nav = Add<PersistentNavButtonGroup>(bar.gameObject, "HomeTab");
        nav.navButton = Button(nav.gameObject, "Nav", "Home");
        // The one nav tab is on, so it reads "Home, selected".
        nav.isOn = true;
        Set(bar, "persistentNavButtons", new List<PersistentNavButtonGroup> { nav });
        // The settings button's click opens the menu; in the top bar it is read as "Menu, 2 of 2".
        Set(bar, "settingsButton", Button(bar.gameObject, "SettingsButton", null, menu.OnOverlayGroupActivate).transform);
        bp.OnActivate();
        Frame();
        Assert.Equal(new[] { "speak: Battle Pass, ends in 3 days, level 4, 200 of 1000 experience", "queue: Daily quests",
            "queue: Win 3 battles, 1 of 3, reward 500 experience, 1 of 1" }, Spoken());
        // Down into Rewards (collect all queued), Down to tier 1, Return claims it (claimed
        // becomes 1), Down to tier 2.
        Frame(KeyCode.DownArrow); Frame(KeyCode.DownArrow); Frame(KeyCode.Return); Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Rewards", "queue: Collect all rewards, 1 of 3", "speak: Tier 1, Pikachu sleeve, ready to collect, 2 of 3",
            "speak: Tier 2, Pikachu sleeve times 2, locked, 3 of 3" }, Spoken());
        Assert.Equal(1, claimed);
        // Tab reaches the top bar, Right moves to Menu, and the next Tab reaches the pass's header
        // with its info button.
        Frame(KeyCode.Tab); Frame(KeyCode.RightArrow); Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Home, selected, 1 of 2", "speak: Menu, 2 of 2", "speak: Battle Pass",
            "queue: Battle Pass, ends in 3 days, level 4, 200 of 1000 experience, information, 1 of 1" }, Spoken());
        // Escape acts as Back and presses the top bar's menu button, so the menu opens and reads
        // its title and row.
        Frame(KeyCode.Escape);
        Assert.Equal(new[] { "speak: Menu", "queue: About, 1 of 1" }, Spoken());
        // Escape dismisses the menu; after the empty Frame and a Tab, the pass reads its daily
        // quests again.
        Frame(KeyCode.Escape); Frame(); Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Daily quests", "queue: Win 3 battles, 1 of 3, reward 500 experience, 1 of 1" }, Spoken());
        // After deactivation, Tab must be silent.
        bp.OnDeactivate();
        Frame(KeyCode.Tab);
        Assert.Empty(Spoken());
    }

    [Fact] // LearningLabSection: with Learn To Play selected, the home screen reads the lab's level and rows; Down/Right read
    // rows and descriptions, Enter drills into a classroom or runs a lesson, Backspace steps back a level.
    public void LearningLabReadsLevelsDrillsRunsAndStepsBack()
    {
        Loc("ll_root", "Learning Lab"); Loc("ll_basics", "Basics"); Loc("ll_basics_d", "Start here"); Loc("ll_a", "Energy"); Loc("ll_b", "Attacks");
        // Kept so it can be restored at the end; Learn To Play makes the home screen show the
        // learning lab.
        var was = HUBGameModeController.gameplayType;
        HUBGameModeController.gameplayType = MatchLogic.GameplayType.LearnToPlayLessons;
        // Basics holds two lessons with statuses 0 and 1; the top classroom holds Basics and one
        // more lesson.
        var basics = new _Rainier.Features.LearningLab.ClassroomData { NameLocId = "ll_basics", DescriptionLocId = "ll_basics_d", Difficulty = "Beginner",
            LearningLabData = new List<_Rainier.Features.LearningLab.ILearningLabData> { Lesson("ll_a", 0), Lesson("ll_b", 1) } };
        var top = new _Rainier.Features.LearningLab.ClassroomData { NameLocId = "ll_root", LearningLabData = new List<_Rainier.Features.LearningLab.ILearningLabData> { basics, Lesson("ll_a", 1) } };
        var lab = Root("LearningLab");
        var list = Add<_Rainier.Features.LearningLab.LearningLabClassroomListDisplay>(lab, "List");
        var ctrl = lab.AddComponent<_Rainier.Features.LearningLab.LearningLabScreenController>();
        ctrl.classroomListDisplay = list;
        Set(list, "learningLabScreenController", ctrl);
        Set(list, "backButton", Button(lab, "Back"));
        // Opens the top classroom as the current level before the home screen activates.
        ctrl.ClassroomButtonAction(top);
        var home = Root("Home").AddComponent<TPCI.UI.MenuCarousel.HUBPlayScreenController>();
        home.OnActivate();
        Frame();
        // The home screen's first showing says "Home" first, so only the end of the text is
        // checked.
        Assert.EndsWith("Basics, Beginner, 1 of 2 lessons, 1 of 2", SpokenText()); // "Home" first on the home screen's first showing
        // Right reads the Basics description, and Down moves to the second row, Energy.
        Frame(KeyCode.RightArrow); Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Start here", "speak: Energy, not complete, 2 of 2" }, Spoken());
        // Up returns to Basics, the first Return drills into it, and the second runs its first
        // lesson.
        Frame(KeyCode.UpArrow); Frame(KeyCode.Return); Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: Basics, Beginner, 1 of 2 lessons, 1 of 2", "speak: Basics", "queue: Energy, complete, 1 of 2" }, Spoken());
        // The running key is the lesson's name plus "_key", set by the Lesson helper, so this
        // proves Energy in Basics ran.
        Assert.Equal("ll_a_key", ctrl.runningLessonKey);
        // Backspace steps back to the top level and reads its title, then queues the Basics row.
        Frame(KeyCode.Backspace);
        Assert.Equal(new[] { "speak: Learning Lab", "queue: Basics, Beginner, 1 of 2 lessons, 1 of 2" }, Spoken());
        home.OnDeactivate();
        HUBGameModeController.gameplayType = was;
    }

    /// <summary>
    /// Builds a lesson whose key is its name plus "_key"; status is cast from an int (0 or 1 in
    /// these tests).
    /// </summary>
    private static _Rainier.Features.LearningLab.LessonData Lesson(string name, int status) =>
        new _Rainier.Features.LearningLab.LessonData { NameLocId = name, LessonKey = name + "_key", LessonStatus = (SharedLogicUtils.source.LearningLab.LessonStatus)status };

    [Fact] // ItemGrantScreen rules: an item's name read once its title lands; a sealed booster reads its name and size, Enter
    // opens it card by card (an unknown card by its id); hiding the overlay without OnDeActivate releases the screen.
    public void ItemGrantWaitsForTitlesAndOpensBoostersCardByCard()
    {
        Loc("pack_sv1", "Scarlet booster");
        var root = Root("ItemGrant");
        root.SetActive(false);
        var grant = root.AddComponent<ContentItemGrantingOverlay>();
        var item = Add<ContentItemRewardController>(root, "Item");
        var ui = Add<ContentItemRewardUI>(item.gameObject, "UI");
        var title = Text(ui.gameObject, "Title", "");
        Set(ui, "titleTxt", title);
        Set(item, "ui", ui);
        var pack = Add<ContentItemRewardController_Booster>(root, "Pack");
        // Two cards give "2 cards" after the pack's name.
        pack.numberOfCards = 2;
        Set(pack, "itemData", new GrantedItem { clientId = "pack_sv1" });
        // These card ids have no database entry, so each card is read by its id.
        Set(pack, "cardsData", new List<GrantedItem> { new GrantedItem { clientId = "sv1-001" }, new GrantedItem { clientId = "sv1-002" } });
        Set(pack, "interaction", Add<BoosterPackInteraction>(pack.gameObject, "Interaction"));
        grant.currentItem = item;
        grant.Activate();
        Frame();
        Assert.Empty(Spoken());
        title.text = "Deck box";
        Frame();
        Assert.Equal(new[] { "speak: Deck box" }, Spoken());
        grant.currentItem = pack;
        Frame();
        // Each Return with a Frame after it opens one more card and reads it.
        Frame(KeyCode.Return); Frame();
        Frame(KeyCode.Return); Frame();
        Assert.Equal(new[] { "speak: Scarlet booster, 2 cards", "speak: sv1-001", "speak: sv1-002" }, Spoken());
        // Hides the root directly without OnDeActivate; the next Frame must release the screen so
        // Return stays silent.
        root.SetActive(false);
        Frame();
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // HUBSettingsScreen rules: nothing is read while the overlay's show animation has no content yet; arrows on the
    // resolution only preview it (leaving puts it back, Enter applies it); a toggle says its state, Enter flips it;
    // picking a tab swaps to its panel and its toggles turn on with Right and off with Left.
    public void SettingsWaitForContentPreviewResolutionAndSwapTabs()
    {
        Loc("overflow_settings", "Settings"); Loc("overflow_video_options", "Video"); Loc("overflow_resolution", "Resolution");
        Loc("tab_game", "Game"); Loc("tab_a11y", "Accessibility"); Loc("overflow_windowed", "Windowed mode");
        Loc("settings_toggle_on", "On"); Loc("settings_toggle_off", "Off");
        var menu = Menu(out _);
        var root = Root("SettingsOverlay");
        root.SetActive(false);
        // This test fills the old settings field; OnClickSettings opens this group here too.
        Set(menu, "_oldSettingsController", root.AddComponent<OverlayScreenGroup>());
        var anim = root.AddComponent<AnimatedSetActive>();
        var tabbed = Add<HUBTabbedSettingsController>(root, "Tabs");
        var game = Add<HUBOverflowSettingsController>(root, "GamePanel");
        game.gameObject.SetActive(false);
        var res = Add<TMP_Dropdown>(game.gameObject, "Res");
        res.options.Add(new TMP_Dropdown.OptionData("1280 by 720"));
        res.options.Add(new TMP_Dropdown.OptionData("1920 by 1080"));
        int applied = 0;
        // Counts value-change events, so the test can tell a preview from a real apply.
        res.onValueChanged.AddListener(_ => applied++);
        Set(game, "_resolutionsSelector", res);
        var windowed = Add<Toggle>(game.gameObject, "Windowed");
        windowed.transform.localPosition = new Vector3(0, -50, 0);
        // The windowed toggle sits at y -50, below the resolution, and starts off, so it is read
        // "Off".
        Set(game, "_fullScreenToggle", windowed);
        var a11y = Add<HUBOverflowAccessibilitySettingsController>(root, "A11yPanel");
        a11y.gameObject.SetActive(false);
        var row = Child(a11y.gameObject, "BoardRow");
        Lt(row, "RowTitle", "Board animations");
        var board = Add<Toggle>(row, "Toggle");
        board.isOn = true;
        var value = Lt(row, "Value", "On");
        // The listener keeps the row's value label in step with the toggle, so the mod reads "On"
        // or "Off" from the label.
        board.onValueChanged.AddListener(on => value.CurrentText = on ? "On" : "Off");
        Set(a11y, "_gameBoardAnimsVFXToggle", board);
        Set(a11y, "_gameBoardAnimsVFXLabel", value);
        Set(a11y, "_gameBoardAnimsDescription", Lt(row, "Desc", "Moves on the board are animated"));
        var types = new[] { HUBTabbedSettingsController.SettingsType.Game, HUBTabbedSettingsController.SettingsType.Accessibility };
        var options = new Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab>();
        // With both tab toggles in one group, turning one on turns the other off.
        var group = Add<ToggleGroup>(tabbed.gameObject, "Group");
        for (int i = 0; i < 2; i++)
        {
            var tab = Add<PageDragTab>(tabbed.gameObject, "Tab" + i);
            tab.transform.localPosition = new Vector3(100 * i, 100, 0);
            var label = Add<LocText>(tab.gameObject, "Label");
            label.resourceId = i == 0 ? "tab_game" : "tab_a11y";
            Set(tab, "locTextObj", label);
            tab.toggle = tab.gameObject.AddComponent<Toggle>();
            tab.toggle.group = group;
            var type = types[i];
            // Picking a tab records its type and shows only its panel, as the game's tabs do.
            tab.toggle.onValueChanged.AddListener(on =>
            {
                if (!on) return;
                Set(tabbed, "_currentSettingsType", type);
                game.gameObject.SetActive(type == types[0]);
                a11y.gameObject.SetActive(type == types[1]);
            });
            options[type] = tab;
        }
        Set(tabbed, "_options", options);
        Set(tabbed, "_panels", new Dictionary<HUBTabbedSettingsController.SettingsType, GameObject> { [types[0]] = game.gameObject, [types[1]] = a11y.gameObject });
        // Turning the Game tab on runs the listener, which shows the game panel; the next line
        // hides it again so the overlay has no content yet.
        options[types[0]].toggle.isOn = true;
        game.gameObject.SetActive(false);
        menu.OnClickSettings(Root("Overlays").AddComponent<OverlayManager>());
        Frame();
        Assert.Empty(Spoken());
        // Content appears and the animation reports visible, so the next frame reads the overlay.
        game.gameObject.SetActive(true);
        anim.currentlyVisible = true;
        Frame();
        Assert.Equal(new[] { "speak: Settings", "queue: Video", "queue: Resolution, 1280 by 720, 1 of 2" }, Spoken());
        // Right previews 1920 by 1080, but Up leaves the row, and after the Frame the value is
        // back at 0.
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.UpArrow);
        Frame();
        Assert.Equal(0, res.value);
        // Down returns to the resolution, Right previews again, and Return applies: value 1 with
        // applied at 1, so the preview and its undo raised no value-change event.
        Frame(KeyCode.DownArrow); Frame(KeyCode.RightArrow); Frame(KeyCode.Return);
        Assert.Equal((1, 1), (res.value, applied));
        Assert.Equal(new[] { "speak: Resolution, 1920 by 1080", "speak: Game, selected, 1 of 2", "speak: Video",
            "queue: Resolution, 1280 by 720, 1 of 2", "speak: Resolution, 1920 by 1080" }, Spoken());
        // Down reaches the windowed toggle (Off) and Return flips it to On.
        Frame(KeyCode.DownArrow); Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: Windowed mode, Off, 2 of 2", "speak: Windowed mode, On, 2 of 2" }, Spoken());
        // Two Ups reach the Game tab, Right the Accessibility tab, and Return selects it; the
        // listener swaps panels and the settings are read again with the Accessibility section.
        Frame(KeyCode.UpArrow); Frame(KeyCode.UpArrow); Frame(KeyCode.RightArrow); Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: Resolution, 1920 by 1080, 1 of 2", "speak: Game, selected, 1 of 2", "speak: Accessibility, not selected, 2 of 2", "speak: Accessibility, selected, 2 of 2",
            "speak: Settings", "queue: Accessibility", "queue: Board animations, On, Moves on the board are animated, 1 of 1" }, Spoken());
        // Left turns the toggle off; the second Left says nothing as it is already off; Right
        // turns it back on.
        Frame(KeyCode.LeftArrow); Frame(KeyCode.LeftArrow); Frame(KeyCode.RightArrow);
        Assert.Equal(new[] { "speak: Board animations, Off, Moves on the board are animated, 1 of 1", "speak: Board animations, On, Moves on the board are animated, 1 of 1" }, Spoken());
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
    }

    [Fact] // RewardOverlayScreen rules: a custom view reads a bare tier number as "Tier n" and its message; a second
    // ActivateCustomView re-reads; another controller's CloseScreen is ignored; an overlay covered by another leaves.
    public void RewardCustomViewsRereadAndLeaveWhenCovered()
    {
        var root = Root("RewardOverlays");
        var ctrl = root.AddComponent<RewardOverlaysController>();
        var other = Add<RewardOverlaysController>(root, "Other");
        var ov = Add<OverlayScreenGroup>(root, "Badge");
        Button(ov.gameObject, "Ok", "Great");
        var view = Add<SingleTierCustomView>(ov.gameObject, "View");
        // A bare number such as "3" is read as "Tier 3".
        view.tierTxt = Lt(view.gameObject, "Tier", "3");
        view.bottomMessageTxt = Lt(view.gameObject, "Msg", "Badge earned");
        ctrl.activeOverlay = ov;
        ctrl.activeCustomView = view;
        var mgr = Manager();
        mgr.currentOverlay = ov;
        ctrl.ActivateCustomView();
        Frame();
        // Changing the text and calling ActivateCustomView again re-reads the view; "Gold tier" is
        // not a bare number, so it is read as it stands.
        view.tierTxt.GetComponent<TMP_Text>().text = "Gold tier";
        ctrl.ActivateCustomView();
        // Another controller closing is ignored; the Down after it stays on the one button and
        // adds no line.
        other.CloseScreen();
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Tier 3, Badge earned", "queue: Great, 1 of 1", "speak: Gold tier, Badge earned", "queue: Great, 1 of 1" }, Spoken());
        // A different current overlay covers this one, and the frame with it makes the screen
        // leave; putting the overlay back does not bring it back.
        mgr.currentOverlay = Add<OverlayScreenGroup>(root, "Cover");
        Frame();
        mgr.currentOverlay = ov;
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
        // Closes the controller at the end of the test.
        ctrl.CloseScreen();
    }

    [Fact] // RewardOverlayScreen FTUE rule: while the tutorial spotlights one of the overlay's buttons only that button is
    // listed and read; when the spotlight leaves, the full list is back and the title is read again.
    public void RewardOverlayNarrowsToTheTutorialsButton()
    {
        var ftue = Root("Ftue").AddComponent<TPCI.Rainier.FTUE.FTUEManager>();
        // A running guided behavior, so the FTUE manager reports a tutorial in progress; the
        // instance is cleared at the end.
        ftue.GuidedBehaviorSet = new TPCI.Rainier.FTUE.GuidedBehaviorSet { RunningStrategy = new TPCI.Rainier.FTUE.GuidedBehaviorRunningStrategy { IsRunning = true } };
        TPCI.Rainier.FTUE.FTUEManager.instance = ftue;
        var mbc = Root("MenuButtons").AddComponent<TPCI.Rainier.FTUE.MenuButtonController>();
        var root = Root("RewardOverlays");
        var ctrl = root.AddComponent<RewardOverlaysController>();
        var ov = Add<ContentItemRewardOverlay>(root, "Overlay");
        ov.titleTxt = Lt(ov.gameObject, "Title", "Tutorial reward");
        Button(ov.gameObject, "Later", "Later");
        var claim = Button(ov.gameObject, "Claim", "Claim");
        claim.transform.localPosition = new Vector3(0, -100, 0);
        ctrl.activeOverlay = ov;
        Manager().currentOverlay = ov;
        ctrl.ActivateCustomView();
        // The tutorial spotlights only Claim inside an overlay.
        mbc.previousElement = new PreviousElementData { elements = new List<Selectable> { claim }, isOverlay = true };
        // The first frame reads the title and queues Later, then the narrowed list reads Claim as
        // "1 of 1".
        Frame(KeyCode.UpArrow);
        Assert.Equal(new[] { "speak: Tutorial reward", "queue: Later, 1 of 2", "speak: Claim, 1 of 1" }, Spoken());
        // Ending the spotlight brings the full list back and reads the title again; the two Downs
        // reach Later and Claim as rows 1 and 2 of 2.
        mbc.Unfocus();
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Tutorial reward", "speak: Later, 1 of 2", "speak: Claim, 2 of 2" }, Spoken());
        TPCI.Rainier.FTUE.FTUEManager.instance = null;
        ctrl.CloseScreen();
    }

    [Fact] // GiftOverlayScreen rules: a second popup replaces the first and is read; a stale popup closing is ignored; without
    // a claim button Enter says it can't claim; hiding the popup without OnDeActivate releases the screen.
    public void GiftSwapsPopupsIgnoresStaleClosesAndSaysWhenItCannotClaim()
    {
        var first = Root("Gift1").AddComponent<GiftGrantingOverlay>();
        Set(first, "titleLoc", Lt(first.gameObject, "Title", "First gift"));
        var second = Root("Gift2").AddComponent<GiftGrantingOverlay>();
        Set(second, "titleLoc", Lt(second.gameObject, "Title", "Second gift"));
        // The second popup replaces the first and is read; the first's OnDeActivate is then
        // ignored, and Return on a popup with no claim button says it cannot claim.
        first.ActivateGiftPopup();
        second.ActivateGiftPopup();
        first.OnDeActivate();
        Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: First gift", "speak: Second gift", "speak: Can't claim the gift" }, Spoken());
        // Hiding the popup without OnDeActivate must release the screen, so the Return after it
        // stays silent.
        second.gameObject.SetActive(false);
        Frame();
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    /// <summary>
    /// Manager sets the static OverlayManager.instance, so it is cleared here before the base class
    /// disposes.
    /// </summary>
    public override void Dispose() { OverlayManager.instance = null; base.Dispose(); }

    private static Slider Slider(GameObject parent, string name, float value, float y)
    {
        // The y position sets a slider's place in the vertical order of rows.
        var s = Add<Slider>(parent, name);
        s.value = value;
        s.transform.localPosition = new Vector3(0, y, 0);
        return s;
    }

    /// <summary>A LocText over the TMP text it drives, as the game's labels are built.</summary>
    private static LocText Lt(GameObject parent, string name, string text)
    {
        var loc = Text(parent, name, text).gameObject.AddComponent<LocText>();
        loc.CurrentText = text;
        return loc;
    }

    private static void Slot(GameObject parent, SharedLogicUtils.source.DataTypes.ItemData.ItemType type, int count)
    {
        // The item amount is always 1; numberOfItems carries the count, which is read as "times n"
        // when above 1.
        var slot = Add<ProductItemSummarySlot>(parent, "Slot");
        Set(slot, "currentItem", new SharedLogicUtils.source.DataTypes.ItemData { itemType = type, amount = 1 });
        Set(slot, "numberOfItems", count);
    }

    /// <summary>
    /// Each call makes a new manager and makes it the static instance that Dispose clears.
    /// </summary>
    private OverlayManager Manager() => OverlayManager.instance = Root("OverlayManager").AddComponent<OverlayManager>();

    /// <summary>
    /// Creates the localization manager on first use, then maps the id to its text.
    /// </summary>
    private static void Loc(string id, string text) => (LocalizationManager.Instance ??= new LocalizationManager()).strings[id] = text;

    private HUBOverflowMenuController Menu(out GameObject root)
    {
        // The menu root starts inactive with an OverlayScreenGroup, and its Close button is left
        // out of the spoken rows.
        root = Root("Overflow");
        root.SetActive(false);
        root.AddComponent<OverlayScreenGroup>();
        var menu = root.AddComponent<HUBOverflowMenuController>();
        Button(root, "Close");
        return menu;
    }
}
