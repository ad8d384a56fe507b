/*
 * Tests for the mod's in-match screens. Each test builds the objects a screen holds, calls the
 * game's own entry points (Open, Show, SetupAndShow, RunSelectionRequest and the like), runs
 * frames with pressed keys, and compares the speech with the expected text. SpokenText takes the
 * speech gathered since the previous take, so each assertion sees only what followed the one
 * before it. Leaving a screen is checked in the harness log: Left searches only text written after
 * _logStart. Static singletons that tests set are cleared in Dispose before the base class
 * destroys the roots.
 */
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

/// <summary>
/// xunit builds a fresh instance for every fact, so the base constructor's frame and speech drain
/// run before each test, and Dispose runs after it.
/// </summary>
public class MatchScreensTests : MainModTest
{
    /// <summary>
    /// Field initializers run before the base constructor, so this length is read before
    /// MainModTest runs its first frame. Log lines from that frame onward fall inside the window
    /// that Left and the BattlePrompt count search.
    /// </summary>
    private readonly int _logStart = ModHarness.LogText.Length;

    [Fact] // MulliganRevealScreen: Open(name, mulligans, onComplete) speaks who took how many and the cards.
    public void MulliganRevealSpeaksPlayerCountAndCards()
    {
        // The manager is not used directly. Its hand holds the cards the mod resolves by entity
        // id. The second mulligan names "x", which no card in this scene holds, and the expected
        // speech reads that mulligan as hidden.
        var mgr = Board(("e1", "Pikachu"), ("e2", "Potion"));
        var overlay = Root("Mulligan").AddComponent<MulliganDisplayOverlay>();
        // The name is passed in capitals and expected back as "Ashley". The count 2 is the length
        // of the mulligan list. No completion callback is given.
        overlay.Open("ASHLEY", new List<MulliganController.Mulligan> { new() { cardEntityIds = new List<string> { "e1", "e2" } }, new() { cardEntityIds = new List<string> { "x" } } }, null);
        Assert.Equal("speak: Mulligans. Ashley had to take 2 mulligans before drawing a Basic Pokémon. Mulligan 1: Pikachu, Potion. Mulligan 2: cards hidden", SpokenText());
    }

    [Fact] // FTUEBattleIntroScreen: ChangeBattleText shows the card, Up/Down walk its buttons, Enter plays, PlayBattle hands back.
    public void FtueBattleIntroReadsCardWalksButtonsAndHandsBack()
    {
        var root = Root("FTUE");
        var parts = root.AddComponent<FTUEManagerParts>();
        parts.battleCanvas = Child(root, "BattleCanvas");
        // Loc builds a LocText and sets CurrentText, which is the text the expected speech reads
        // back.
        parts.battleCountText = Loc(parts.battleCanvas, "Count", "Battle 1");
        parts.battleText = Loc(parts.battleCanvas, "Body", "Beat the coach");
        bool played = false;
        parts.playButton = Button(parts.battleCanvas, "Play", "Play", () => played = true);
        parts.skipThisButton = Button(parts.battleCanvas, "SkipThis", "Skip this battle");
        parts.skipAllButton = Button(parts.battleCanvas, "SkipAll", "Skip all");
        // The canvas is built inactive, and the intro is expected to be spoken only after
        // ChangeBattleText and the following frame.
        parts.battleCanvas.SetActive(false);
        var mgr = root.AddComponent<FTUEManager>();
        mgr.CurrentParts = parts;
        // Dispose restarts and clears this static instance, so later tests start without a coach.
        FTUEManager.instance = mgr;
        mgr.ChangeBattleText();
        Frame();
        // Three buttons were built, so focus positions read "of 3". The card text is spoken first
        // and the first button is queued after it.
        Assert.Equal("speak: Battle 1. Beat the coach | queue: Play, 1 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Skip this battle, 2 of 3", SpokenText());
        // Up moves focus back from Skip this battle to Play, so the Return press clicks Play and
        // its listener sets played.
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.Return);
        Assert.True(played);
        // After PlayBattle and one more frame, the log must show the intro screen was left.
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
        // The return button starts hidden and is activated only once the stats are shown. Because
        // of this, the outcome and reward speech is checked before any focus list exists.
        ret.gameObject.SetActive(false);
        // The button is written into the overlay's private field by reflection, through the base
        // chain.
        Set(overlay, "returnToMainMenuButton", ret);
        // Show receives only the key "end_prizes". The spoken reason is that key's localized
        // string.
        LocalizationManager.Instance = new LocalizationManager { strings = { ["end_prizes"] = "All prize cards taken" } };
        overlay.Show(true, "end_prizes");
        Frame();
        Assert.Equal("speak: You won. All prize cards taken", SpokenText());

        // The rewards view is built under the results root. The last test builds the same view
        // alone and expects silence.
        var view = Child(root, "Rewards").AddComponent<MatchRewardView>();
        Set(view, "playerXPCount", Loc(view.gameObject, "XP", "120"));
        Set(view, "rankXPCount", Loc(view.gameObject, "Rank", "15"));
        // The rewards are asserted with no frame in between, so this speech is expected during the
        // SetupAndShow call itself.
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
        // The add-friend component lives on its own child. Only its private button field is
        // filled.
        Set(Child(root, "Friend").AddComponent<AddFriendFromMatchResults>(), "_sendRequestButton", friend);
        ret.gameObject.SetActive(true);
        // Return stays at the origin and Add friend is placed 50 units lower. The expected walk
        // lists Return as 1 of 2 and Add friend as 2 of 2.
        At(friend, 0, -50);
        stats.ShowStatsPage();
        Assert.Equal("speak: Match results. Ash: Total damage dealt 590 | queue: Return to Main Menu, 1 of 2", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Add friend, 2 of 2", SpokenText());
        // The stats page is hidden before Return is pressed. The press still reaches the return
        // button and sets returned.
        stats.HideStatsPage();
        Frame();
        Frame(KeyCode.Return);
        Assert.True(returned);
        // Destroying the whole results root and running a frame is what the final Left check waits
        // for.
        Object.Destroy(root);
        Frame();
        Assert.True(Left("Match result"));
    }

    [Fact] // BattleSettingsScreen: Escape on the board opens the menu; Left/Right change slider and dropdown, Space flips a toggle, Escape closes.
    public void BattleSettingsFromBoardChangesValuesAndCloses()
    {
        var mgr = Board(("e1", "Pikachu"));
        // Escape is expected to open the battle menu only once a game has started and a frame has
        // passed.
        mgr.StartGame();
        Frame();
        var root = Root("BattleSettings");
        var settings = root.AddComponent<BattleSettings>();
        var slider = Add<Slider>(root, "MusicVolume");
        slider.value = 0.5f;
        var dd = Add<TMP_Dropdown>(root, "Speed");
        dd.options.AddRange(new[] { new TMP_Dropdown.OptionData("Normal"), new TMP_Dropdown.OptionData("Fast") });
        var toggle = Add<Toggle>(root, "AutoEndTurn");
        // Vertical positions order the controls top to bottom: slider at 100, dropdown at 0,
        // toggle at -100, matching 1, 2 and 3 of 3.
        At(slider, 0, 100); At(dd, 0, 0); At(toggle, 0, -100);
        // The menu starts inactive. The Escape frame is expected to activate it, and the later
        // Escape to deactivate it.
        root.SetActive(false);
        // Drops the speech from the game-start frame so the next assertion starts with the menu.
        Spoken();
        Frame(KeyCode.Escape);
        Assert.True(root.activeSelf);
        Assert.Equal("speak: Battle menu | queue: Music Volume, 50 percent, 1 of 3", SpokenText());
        Frame(KeyCode.RightArrow);
        // One Right press moves the slider from 0.5 to 0.6 (checked to 3 decimals), spoken as 60
        // percent.
        Assert.Equal(0.6f, slider.value, 3);
        Assert.Equal("speak: Music Volume, 60 percent, 1 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        // Down focuses the dropdown, which is read at Normal. The Left press then moves its value
        // from index 0 to 1, read as Fast.
        Frame(KeyCode.LeftArrow);
        Assert.Equal(1, dd.value);
        Assert.Equal("speak: Speed, Normal, 2 of 3 | speak: Speed, Fast, 2 of 3", SpokenText());
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Space);
        Assert.True(toggle.isOn);
        // The toggle is first read unchecked on focus. Space flips isOn and only the new state is
        // spoken.
        Assert.Equal("speak: Auto End Turn, unchecked, 3 of 3 | speak: checked", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        Assert.True(Left("Battle menu"));
        // Ends the match that StartGame began, with a frame, before the roots are destroyed.
        mgr.LoadEndBattleScreen();
        Frame();
    }

    [Fact] // BattlePrompt, choosing cards: one option per card name, Enter marks the next copy, Done submits and hands back.
    public void PromptChoosingCardsMarksStacksAndSubmits()
    {
        // Two cards share the name Pikachu. The expected options are Pikachu with 2 available,
        // Potion with 1, and Done, making 3.
        var (mgr, cards) = Match(("e1", "Pikachu"), ("e2", "Pikachu"), ("e3", "Potion"));
        var owner = Child(mgr.gameObject, "Selection").AddComponent<SelectionCardOwner>();
        owner.ownedCards.AddRange(cards);
        // The selection owner is registered under the UNKNOWN board position, beside the hand
        // under the default key.
        mgr.owners[new BoardPos { pos = PlayerPos.UNKNOWN }] = owner;
        var group = Group(2, "e1", "e2", "e3");
        // Each targeted card is recorded as a selected option. The mod reads the chosen counts
        // back from the group.
        mgr.TargetingHandler.OnCardTargeted += c => group.selectedOptions.Add(new EntityOption { entityID = c.entityID });
        var overlay = Open<EntitySelectionOverlay>(new EntitySelection { selectionGroups = new() { group }, totalMinAmount = 2, totalMaxAmount = 2 });
        // With a minimum and maximum of 2, the title reads "Choose 2 cards".
        Assert.Equal("speak: Choose 2 cards | queue: Pikachu, 2 available, 1 of 3", SpokenText());
        Frame(KeyCode.Return);
        Assert.Equal("speak: Selected Pikachu, 1 of 2 chosen", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.LeftArrow);
        // After one copy is marked, the Pikachu option reads 1 available and 1 selected.
        Assert.Equal("speak: Potion, 1 available, 2 of 3 | speak: Pikachu, 1 available, 1 selected, 1 of 3", SpokenText());
        Frame(KeyCode.Return);
        // Tab moves focus to Done, 3 of 3. The Return press submits and closes the overlay.
        Frame(KeyCode.Tab);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Selected Pikachu, 2 of 2 chosen | speak: Done, 3 of 3", SpokenText());
        Assert.False(overlay.isOpen);
        Frame();
        Assert.True(Left("BattlePrompt"));
    }

    [Fact] // BattlePrompt, prize cards: face-down options; the second mark of a take-2 submits the menu; a take-up-to-1 waits for Done.
    public void PromptPrizeCardsMarksAndSubmitsAtTheCount()
    {
        var root = Root("Prizes");
        var prizes = root.AddComponent<PrizeController>();
        // Three prize cards with ids z0 to z2 join the prize controller. With Done they give 4
        // options.
        for (int i = 0; i < 3; i++) prizes.prizeCards.Add(Card(root, "z" + i, "Prize"));
        var menu = Child(root, "Menu").AddComponent<PrizeCardSelectionMenu>();
        Set(menu, "_currentPrizeOwner", prizes);
        // Options point at prizes only by index. A maximum of 2 with a minimum of -1 is expected
        // to read "Take 2 prize cards".
        menu.OnlyGroup = new SelectionGroup { maxAmount = 2, minAmount = -1, validOptions = Enumerable.Range(0, 3).Select(i => new EntityOption { cardAddress = new CardAddress { index = i } }).ToList().AsReadOnly() };
        menu.IsAwaitingSelection = true;
        // The request carries an empty entity selection. The menu's own group supplies the
        // options.
        Opener(menu).RunSelectionRequest(new PlayerSelection { variableSelection = new EntitySelection() });
        Frame();
        Assert.Equal("speak: Take 2 prize cards | queue: Prize card, 1 of 4", SpokenText());
        Frame(KeyCode.Return);
        Assert.Equal("speak: Prize selected, 1 of 2; choose 1 more", SpokenText());
        // The digit key 3 jumps to the third option. Marking it as the second prize submits at
        // once, so the only speech is the focus, and IsAwaitingSelection turns false.
        Frame(KeyCode.Alpha3);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Prize card, 3 of 4", SpokenText());
        Assert.False(menu.IsAwaitingSelection);
        Frame();
        Assert.True(Left("BattlePrompt"));

        // Up to one prize, none required: the mark waits for Done.
        menu = Child(root, "Optional").AddComponent<PrizeCardSelectionMenu>();
        Set(menu, "_currentPrizeOwner", prizes);
        // A maximum of 1 with a minimum of 0 reads "Take a prize card". The first mark is reported
        // but does not submit.
        menu.OnlyGroup = new SelectionGroup { maxAmount = 1, minAmount = 0, validOptions = Enumerable.Range(0, 3).Select(i => new EntityOption { cardAddress = new CardAddress { index = i } }).ToList().AsReadOnly() };
        menu.IsAwaitingSelection = true;
        Opener(menu).RunSelectionRequest(new PlayerSelection { variableSelection = new EntitySelection() });
        Frame();
        Assert.Equal("speak: Take a prize card | queue: Prize card, 1 of 4", SpokenText());
        Frame(KeyCode.Return);
        Assert.Equal("speak: Prize selected, 1 of 1", SpokenText());
        // Submission here needs Done, reached by Tab, before IsAwaitingSelection turns false.
        Frame(KeyCode.Tab);
        Frame(KeyCode.Return);
        Assert.False(menu.IsAwaitingSelection);
    }

    [Fact] // BattlePrompt, a card in play: Enter clicks the chosen Pokémon through its override listener and submits.
    public void PromptCardInPlayClicksTheChosenPokemon()
    {
        var (mgr, cards) = Match(("p1", "Pikachu"), ("p2", "Bulbasaur"));
        var group = Group(1, "p1", "p2");
        // Each card's override listener adds the clicked card to the group. The Single assertion
        // below then shows exactly one card was clicked.
        foreach (var c in cards) c.Interactions = new CardInteractions { OverrideClickListener = new Click(k => group.selectedOptions.Add(new EntityOption { entityID = k.entityID })) };
        var menu = Open<BoardSelectionMenu>(new EntitySelection { selectionGroups = new() { group } });
        Assert.Equal("speak: Choose a Pokémon | queue: Pikachu, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Bulbasaur, 2 of 2", SpokenText());
        Assert.Equal("p2", group.selectedOptions.Single().entityID);
        Assert.False(menu.isOpen);
        Frame();
        Assert.True(Left("BattlePrompt"));
    }

    [Fact] // BattlePrompt, an energy on a Pokémon in play, targetable only while that Pokémon's stack shows: Enter puts the
    // other stack away, clicks the Pokémon, then marks the energy.
    public void PromptBoardAttachedEnergyBringsItsStackIntoView()
    {
        var (menu, group) = AttachedEnergyPrompt(shows: true);
        // Starts with Pikachu's stack showing. The targetable rule below accepts the energy only
        // while Venusaur's stack shows, so the mod must clear this one first.
        menu.attachmentDistributor = new Stack("p2");
        Frame(KeyCode.Return);
        // Ten frames leave room for putting the stack away, clicking Venusaur, and marking the
        // energy, spread across frames.
        for (int i = 0; i < 10; i++) Frame();
        Assert.Equal("speak: Selected Grass Energy, 1 of 2 chosen", SpokenText());
        Assert.Equal("e1", group.selectedOptions.Single().entityID);
    }

    [Fact] // BattlePrompt, an energy on a Pokémon in play: when clicking the Pokémon shows no stack, the mark gives up.
    public void PromptBoardAttachedEnergyGivesUpWhenNoStackShows()
    {
        var (menu, group) = AttachedEnergyPrompt(shows: false);
        Frame(KeyCode.Return);
        // With shows false, clicking Venusaur never sets a distributor and the energy stays
        // untargetable. After 120 frames the expected result is the give-up speech and no
        // selection.
        for (int i = 0; i < 120; i++) Frame();
        Assert.Equal("speak: Couldn't select that energy", SpokenText());
        Assert.Empty(group.selectedOptions);
    }

    [Fact] // BattlePrompt, an attack: options read name, damage and text; Enter selects the overlay's index.
    public void PromptAttackReadsActionsAndSelectsByIndex()
    {
        Match(("p1", "Pikachu"));
        var db = Root("Db").AddComponent<CardDatabase.DataAccess.CardDatabaseManager>();
        // Rows are keyed by number. The options below carry the same numbers as strings in
        // actionSourceID.
        db.actions[101] = new CardDatabase.DataAccess.CardActionDataRow { Name = "Gnaw", Damage = "10" };
        db.actions[102] = new CardDatabase.DataAccess.CardActionDataRow { Name = "Thunder Shock", Damage = "20", Text = "Flip a coin." };
        CardDatabase.DataAccess.CardDatabaseManager.instance = db;
        // Match info maps each option's actionGUID to an action.
        NetworkMatchController.currentMatchInfo = new RainierClientSDK.MatchInfo { actions = { ["g1"] = new CardAction(), ["g2"] = new CardAction() } };
        var sel = new ActionSelection { options = new() { new ActionOption { actionSourceID = "101", actionGUID = "g1", parentEntityID = "p1" }, new ActionOption { actionSourceID = "102", actionGUID = "g2", parentEntityID = "p1" } } };
        // The origin p1 gives the title its "Pikachu." prefix.
        var overlay = Open<ActionSelectionOverlay>(sel, "p1");
        Assert.Equal("speak: Pikachu. Choose an attack | queue: Gnaw, 10 damage, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        // The card text "Flip a coin." is expected without its trailing period, after the damage.
        Assert.Equal("speak: Thunder Shock, 20 damage. Flip a coin, 2 of 2", SpokenText());
        // Enter on the second option sets the overlay's selectedIndex to 1.
        Assert.Equal(1, overlay.selectedIndex);
        Frame();
        Assert.True(Left("BattlePrompt"));
    }

    [Fact] // BattlePrompt, damage counters: Enter picks up a tray counter for the chosen Pokémon; the KbPlacementInitiator drops it
    // there; ReactToSuccessfulPlacement reports it, UnlimitedConfirm re-reads the menu, also after Done; Done completes and hands back.
    public void PromptDamageCountersPlacedOnTheChosenPokemon()
    {
        var (mgr, cards) = Match(("p1", "Pikachu"), ("p2", "Charmander"));
        var (menu, ds) = DamageMenu(mgr, 2, "p1", "p2");
        // Two receivers plus Done make 3 options. The count 2 is read in the title.
        Assert.Equal("speak: Put 2 damage counters on your opponent's Pokémon | queue: Put damage on Pikachu, 1 of 3", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Put damage on Charmander, 2 of 3", SpokenText());
        Place(mgr, menu, ds, cards);
        // After one placement, Charmander's final entry holds one new counter, read as 10 damage.
        // The menu is then queued again from its first option.
        Assert.Equal("speak: Charmander has 10 damage. | queue: Put damage on Pikachu, 1 of 3", SpokenText());
        menu.UnlimitedConfirm();
        // UnlimitedConfirm announces readiness and re-reads the menu from the top.
        Assert.Equal("speak: Ready for the next counter | queue: Put damage on Pikachu, 1 of 3", SpokenText());
        Frame(KeyCode.Tab);
        Frame(KeyCode.Return);
        Assert.False(menu.isOpen);
        Assert.Equal("speak: Done, 3 of 3", SpokenText());
        menu.isOpen = true; // a repeatable effect reopens the menu after Done
        menu.gameObject.SetActive(true);
        menu.UnlimitedConfirm();
        Assert.Equal("speak: Ready for the next counter | queue: Put damage on Pikachu, 1 of 3", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Put damage on Charmander, 2 of 3", SpokenText());
        Frame(KeyCode.Tab);
        Frame(KeyCode.Return);
        Assert.False(menu.isOpen);
        Frame();
        Assert.True(Left("BattlePrompt"));
    }

    [Fact] // BattlePrompt, tutorial damage: a drop parked while the coach blocks the counter goes through when FocusBlockDrag
    // lifts the block, and again when DragDamageBlockCards unblocks the tray.
    public void PromptTutorialDamageDropWaitsForTheCoach()
    {
        var (mgr, cards) = Match(("p1", "Pikachu"));
        // One receiver only, so the options are Pikachu and Done.
        var (menu, ds) = DamageMenu(mgr, 2, "p1");
        var ftue = Root("FtueMatch").AddComponent<FTUEMatchManager>();
        FTUEMatchManager.Instance = ftue;
        var coach = FTUEManager.instance = Root("Ftue").AddComponent<FTUEManager>();
        var state = new FTUEDragDamage();
        coach.AddToCurrentRunningStates(state);
        // Targeting accepts a card only while its blockDrag flag is clear.
        mgr.TargetingHandler.SecondaryIsCardTargetable = c => !c.blockDrag;
        var tray = menu.GetDamageController().damageCards;
        // Every tray counter is blocked, and the coach's focused card is the first one.
        foreach (var counter in tray) counter.blockDrag = true;
        ftue.focusedCard = tray[0];
        Spoken();
        Frame(KeyCode.Return);
        // With the counter blocked, the Enter press targets nothing.
        Assert.Null(mgr.TargetingHandler.targetedCard);
        // Lifting the block through FocusBlockDrag lets the waiting drop go ahead. Place asserts a
        // target exists before placing.
        tray[0].FocusBlockDrag(false);
        Place(mgr, menu, ds, cards);
        Assert.StartsWith("speak: Pikachu has 10 damage.", SpokenText());
        ftue.focusedCard = tray[0];
        Frame(KeyCode.Return);
        Assert.Null(mgr.TargetingHandler.targetedCard);
        tray[0].blockDrag = false;
        ftue.DragDamageBlockCards(false);
        Place(mgr, menu, ds, cards);
        // The second placement raises Pikachu's entry to 2 counters, read as 20 damage.
        Assert.StartsWith("speak: Pikachu has 20 damage.", SpokenText());
        // The menu is closed by its flag rather than through Done.
        menu.isOpen = false;
    }

    [Fact] // BattlePrompt, moving damage: pick the source, then the target; the first drop clicks the source to start lifting.
    public void PromptMoveDamageFromSourceToTarget()
    {
        var (mgr, cards) = Match(("p1", "Pikachu"), ("p2", "Charmander"));
        var menu = Root("DamageMenu").AddComponent<ReparentDamageMenu>();
        // Both Pokémon may give damage, but only Charmander may receive it.
        var eval = new ReparentDamageConstraintEvaluator { distributableDamageCards = { "p1", "p2" }, validDamageReceivers = { "p2" } };
        Set(menu, "constraintEvaluator", eval);
        menu.GetDamageController().damageCards.Add(Card(menu.gameObject, "dc0", "Damage counter"));
        // Only Pikachu carries the listener that starts lifting damage through the menu's damage
        // controller.
        cards[0].Interactions = new CardInteractions { OverrideClickListener = new DistributeDamageFromCardOnClick { controller = menu.GetDamageController() } };
        // One from-entry puts the menu in move mode. DamageMenu's empty from-list gives put-on
        // mode.
        var ds = new DamageSelection { fromDamageSelections = new() { new DamageSelectionEntry() }, finalDamageSelections = new() };
        Opener(menu).RunSelectionRequest(new PlayerSelection { variableSelection = ds });
        Frame();
        Assert.Equal("speak: Move damage counters from one Pokémon to another | queue: Move damage from Pikachu, 1 of 2", SpokenText());
        Frame(KeyCode.Return);
        Assert.Equal("speak: Move damage from Pikachu to which Pokémon? | queue: Move damage to Charmander, 1 of 2", SpokenText());
        Frame(KeyCode.Return);
        // The second Enter clicked Pikachu through its listener, making it the controller's
        // distributing endpoint.
        Assert.Equal("p1", menu.GetDamageController().CurrentDistributingEndpoint.EndpointID);
        Place(mgr, menu, ds, cards);
        Assert.Equal("speak: Charmander has 10 damage. | queue: Move damage to Charmander, 1 of 2", SpokenText());
        menu.isOpen = false;
    }

    [Fact] // BattlePrompt, new Active Pokémon: Enter targets the chosen bench Pokémon; the game moving it closes the prompt.
    public void PromptNewActivePokemonTargetsTheChoice()
    {
        var (mgr, cards) = Match(("p1", "Pikachu"), ("p2", "Bulbasaur"));
        var menu = Open<ActivePromotionDragMenu>(new EntitySelection { selectionGroups = new() { Group(1, "p1", "p2") } });
        Assert.Equal("speak: Choose a Pokémon to switch to the Active spot | queue: Pikachu, 1 of 2", SpokenText());
        // Targeting Bulbasaur closes the prompt here. Any other target reopens it.
        mgr.TargetingHandler.OnCardTargeted += c => menu.isOpen = c != cards[1];
        // The digit key 2 jumps straight to the second option.
        Frame(KeyCode.Alpha2);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Bulbasaur, 2 of 2", SpokenText());
        Assert.Same(cards[1], mgr.TargetingHandler.targetedCard);
        Frame();
        Assert.True(Left("BattlePrompt"));
    }

    [Fact] // BattlePrompt rules: text options are localized; a card prompt with no valid cards offers a lone Done; a selection
    // no builder knows is spoken and left to the game.
    public void PromptTextEmptyAndUnsupportedSelections()
    {
        Match(("p1", "Pikachu"));
        LocalizationManager.Instance = new LocalizationManager { strings = { ["coin_heads"] = "Heads", ["coin_tails"] = "Tails" } };
        var text = Root("Text").AddComponent<TextSelectionOverlay>();
        // "REMOVED_OPTION" has no localized string, and the expected menu lists only Heads and
        // Tails.
        text.options.AddRange(new[] { "coin_heads", "REMOVED_OPTION", "coin_tails" });
        Opener(text).RunSelectionRequest(new PlayerSelection { variableSelection = new VariableSelection() });
        Frame();
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        // No title is spoken. The first option is queued, and Right reads Tails as 2 of 2.
        Assert.Equal("queue: Heads, 1 of 2 | speak: Tails, 2 of 2", SpokenText());
        // selectedIndex counts in the overlay's own list. In that list Tails sits at index 2,
        // after the skipped entry.
        Assert.Equal(2, text.selectedIndex);
        Frame();

        // A group with no valid ids leaves Done as the only option. Pressing it closes the
        // overlay.
        var empty = Open<EntitySelectionOverlay>(new EntitySelection { selectionGroups = new() { Group(1) }, totalMaxAmount = 1 });
        Assert.Equal("speak: Choose a card. There are no valid cards to choose | queue: Done, 1 of 1", SpokenText());
        Frame(KeyCode.Return);
        Assert.False(empty.isOpen);
        Frame();

        // A damage selection sent to an entity overlay is announced as unsupported. Enter leaves
        // the overlay open.
        var other = Open<EntitySelectionOverlay>(new DamageSelection());
        Assert.Equal("queue: A choice is required. This selection isn't supported yet.", SpokenText());
        Frame(KeyCode.Return);
        Assert.True(other.isOpen);
        // Three prompts were opened, but the log since _logStart is expected to show BattlePrompt
        // entered exactly twice.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(ModHarness.LogText.Substring(_logStart), "Screen → BattlePrompt").Count);
    }

    [Fact] // Rule: rewards shown outside a match result stay silent.
    public void RewardsOutsideResultsStaySilent()
    {
        // The rewards view is built with no results overlay in the scene.
        Root("Rewards").AddComponent<MatchRewardView>().SetupAndShow();
        Frame();
        Assert.Empty(Spoken());
    }

    // ---------- scene helpers ----------

    public override void Dispose()
    {
        // Any coach a test installed is restarted, then every static the tests set is nulled.
        // base.Dispose runs last, so its frames run with these cleared.
        FTUEManager.instance?.ForceRestartFTUEFromStart();
        FTUEManager.instance = null;
        FTUEMatchManager.Instance = null;
        LocalizationManager.Instance = null;
        CardDatabase.DataAccess.CardDatabaseManager.instance = null;
        NetworkMatchController.currentMatchInfo = null;
        base.Dispose();
    }

    /// <summary>
    /// The log marks leaving a screen with "←" and entering one with "→". Only text after _logStart
    /// is searched.
    /// </summary>
    private bool Left(string screen) => ModHarness.LogText.Substring(_logStart).Contains("Screen ← " + screen);

    /// <summary>
    /// Sets the world position. Tests use the y value to set the top-to-bottom order of controls.
    /// </summary>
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
        // The cards are parented under the match root, not under the hand. The hand only lists
        // them.
        var hand = Child(root, "Hand").AddComponent<BaseCardOwner>();
        foreach (var (id, name) in cards) hand.ownedCards.Add(Card(root, id, name));
        // The hand is registered under the default BoardPos key, which Match reads back.
        mgr.owners[default] = hand;
        return mgr;
    }

    /// <summary>A match whose active spot holds the given cards, with a targeting handler.</summary>
    private (MatchManager, List<Card3D>) Match(params (string id, string name)[] cards)
    {
        var mgr = Board(cards);
        // Match adds a targeting handler and returns the hand's own ownedCards list, so cards[i]
        // are the objects the manager holds.
        mgr.TargetingHandler = new TPCI.Rainier.Match.Targeting.CardTargetingHandler();
        return (mgr, mgr.owners[default].ownedCards);
    }

    /// <summary>
    /// Each option carries only an entity id in its card address. selectedOptions starts as an
    /// empty list that handlers fill.
    /// </summary>
    private static SelectionGroup Group(int max, params string[] ids) => new SelectionGroup
    {
        maxAmount = max, selectedOptions = new List<EntityOption>(),
        validOptions = ids.Select(id => new EntityOption { cardAddress = new CardAddress { entityID = id } }).ToList().AsReadOnly()
    };

    /// <summary>A put-on damage menu with two tray counters and the given valid receivers, opened by the opener.</summary>
    private (ReparentDamageMenu, DamageSelection) DamageMenu(MatchManager mgr, int count, params string[] receivers)
    {
        // The evaluator reports its minimum as met, and the receivers decide which Pokémon become
        // options.
        var eval = new ReparentDamageConstraintEvaluator { minimumSatisfied = true };
        eval.validDamageReceivers.AddRange(receivers);
        var menu = Root("DamageMenu").AddComponent<ReparentDamageMenu>();
        Set(menu, "constraintEvaluator", eval);
        // Two tray counters are added whatever the count. Place picks one up each time.
        for (int i = 0; i < 2; i++) menu.GetDamageController().damageCards.Add(Card(menu.gameObject, "dc" + i, "Damage counter"));
        // count becomes maxMovableDamageTotal. The empty from-list keeps the menu in put-on mode.
        var ds = new DamageSelection { maxMovableDamageTotal = count, fromDamageSelections = new(), finalDamageSelections = new() };
        Opener(menu).RunSelectionRequest(new PlayerSelection { variableSelection = ds });
        Frame();
        return (menu, ds);
    }

    /// <summary>The game's placement step a frame after the pick-up: the counter lands where the initiator points, the
    /// match records one more counter there and the menu reacts.</summary>
    private static void Place(MatchManager mgr, ReparentDamageMenu menu, DamageSelection ds, List<Card3D> receivers)
    {
        // The frame lets the pick-up happen. The assertion requires that it targeted a card.
        Frame();
        Assert.NotNull(mgr.TargetingHandler.targetedCard);
        // For the receiver chosen, the callback finds or creates its final entry and adds one
        // counter, then tells the menu. For example, two placements on p1 leave one entry with
        // newDamageCounters 2.
        mgr.TargetingHandler.EvaluatePlacement(receivers, (c, r) =>
        {
            var eid = ((Card3D)r).entityID;
            var f = ds.finalDamageSelections.FirstOrDefault(x => x.entityID == eid);
            if (f == null) ds.finalDamageSelections.Add(f = new DamageSelectionFinal { entityID = eid });
            f.newDamageCounters++;
            menu.ReactToSuccessfulPlacement(c, r);
        });
    }

    /// <summary>A take-2 board-attached prompt for a Grass Energy on Venusaur ex (p1), targetable only while p1's stack
    /// shows; clicking Venusaur shows its stack when <paramref name="shows"/> is set.</summary>
    private (BoardAttachedCardSelectionMenu, SelectionGroup) AttachedEnergyPrompt(bool shows)
    {
        // Venusaur ex, Pikachu and the energy all sit in the hand list. Only the option's parent
        // links the energy to Venusaur.
        var (mgr, cards) = Match(("p1", "Venusaur ex"), ("p2", "Pikachu"), ("e1", "Grass Energy"));
        var group = Group(2, "e1");
        group.validOptions[0].parentEntityID = "p1";
        mgr.TargetingHandler.OnCardTargeted += c => group.selectedOptions.Add(new EntityOption { entityID = c.entityID });
        var menu = Open<BoardAttachedCardSelectionMenu>(new EntitySelection { selectionGroups = new() { group }, totalMaxAmount = 2 });
        // With no distributor the null-conditional yields null. That is not "p1", so the energy is
        // untargetable until Venusaur's stack shows.
        mgr.TargetingHandler.SecondaryIsCardTargetable = c => menu.attachmentDistributor?.CurrentDistributingEndpoint.EndpointID == "p1";
        // Clicking Venusaur shows its stack only when shows is set. Otherwise the click does
        // nothing.
        cards[0].Interactions = new CardInteractions { OverrideClickListener = new Click(k => { if (shows) menu.attachmentDistributor = new Stack(k.entityID); }) };
        Assert.Equal("speak: Choose up to 2 cards | queue: Venusaur ex. Grass Energy, 1 of 2", SpokenText());
        return (menu, group);
    }

    /// <summary>
    /// A distributor whose endpoint is fixed to one Pokémon id when it is built.
    /// </summary>
    private sealed class Stack : ICardDistributor
    {
        public Stack(string pokemon) => CurrentDistributingEndpoint = new DistributingEndpoint { EndpointID = pokemon };
        public DistributingEndpoint CurrentDistributingEndpoint { get; }
    }

    private SelectionOverlayOpener Opener(MonoBehaviour overlay)
    {
        // Every call builds a new opener root that holds only the given overlay.
        var opener = Root("Opener").AddComponent<SelectionOverlayOpener>();
        opener.overlays.Add(overlay);
        return opener;
    }

    /// <summary>Shows a selection menu of type T and asks the opener to run the selection, as the match does.</summary>
    private T Open<T>(VariableSelection sel, string origin = null) where T : BattleMenu
    {
        // The menu gets its own root named after its type. After the request, one frame runs
        // before the menu is returned.
        var menu = Root(typeof(T).Name).AddComponent<T>();
        Opener(menu).RunSelectionRequest(new PlayerSelection { variableSelection = sel, originCardEntityID = origin });
        Frame();
        return menu;
    }

    private sealed class Click : IOverrideCardClickListener
    {
        /// <summary>
        /// Forwards every click to the given action and ignores the flag.
        /// </summary>
        private readonly System.Action<Card3D> _on;
        public Click(System.Action<Card3D> on) => _on = on;
        public void OnCardClicked(Card3D card, bool b) => _on(card);
    }

    private static Card3D Card(GameObject parent, string id, string name)
    {
        // The name is used both for the object and for cardInfo.cardName. IsPublic is set on every
        // card built here.
        var c = Add<Card3D>(parent, name);
        c.entityID = id;
        c.cardInfo = new CardInfo { cardName = name };
        c.IsPublic = true;
        return c;
    }
}
