/*
 * Checks keyboard navigation and speech on the deck select screen, deck editor, card details
 * overlay, deck overlays and Build and Battle screens. Each screen is assembled from bare game
 * components, with Set wiring private fields and At placing controls so their order follows
 * position. A test opens a screen the way the game does (OnActivate, Activate, Setup, ShowPopup or
 * just a frame), sends keys through Frame, and checks the speech with Says. Most tests end by
 * closing or deactivating the screen and expecting a further key to stay silent. Dispose clears
 * the singletons and static collections these tests fill.
 */
using System.Collections.Generic;
using _Rainier.Scripts.UI.FrontEnd;
using CardDatabase.DataAccess;
using _Rainier.Features.BuildAndBattle;
using _Rainier.Scripts.UI.DeckEditor.Collection;
using MatchLogic;
using SharedSDKUtils;
using TPCI.Localization;
using TPCI.Rainier.Features.DeckEditor;
using TPCI.Rainier.Features.DeckManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DeckBnbTests : MainModTest
{
    [Fact] // HUBDeckSelectScreen: OnActivate speaks the screen and first deck; arrows (a deck names the modes it is active for), Tab, Enter; OnDeactivate hands back.
    public void DeckSelectWalksDecksAndOpensEditor()
    {
        // Beta is placed right of Alpha, so Right moves from Alpha to Beta.
        var c = DeckSelect(out var beta);
        GameMode standard = new GameMode(), expanded = new GameMode();
        HUBGameModeController.orderedGameModes.AddRange(new[] { standard, expanded });
        // Beta is the active deck for both modes, so its announcement names both modes, read
        // through game_mode_0 and game_mode_1 in list order.
        HUBDeckSelectController.activeDecks[standard] = HUBDeckSelectController.activeDecks[expanded] = beta.storedDeck;
        LocalizationManager.Instance = new LocalizationManager { strings = { ["game_mode_0"] = "Standard", ["game_mode_1"] = "Expanded" } };
        c.OnActivate();
        Frame();
        // The "Create a deck" button, though placed left of Alpha, is not counted among the decks,
        // so Alpha is "1 of 2".
        Says("speak: Decks | queue: Alpha, invalid, 1 of 2");
        Frame(KeyCode.RightArrow);
        Says("speak: Beta, valid, active for Standard and Expanded, 2 of 2");
        Assert.Same(beta, c.selectedEntry);
        // Enter opens the selected deck, recorded in openedDeck.
        Frame(KeyCode.Return);
        Assert.Same(beta.storedDeck, c.openedDeck);
        Frame(KeyCode.Tab);
        Says("speak: Deck options | queue: Edit deck, 1 of 1");
        // After OnDeactivate, arrow keys produce no speech.
        c.OnDeactivate();
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // HUBEditDeckScreen: OnActivate; Setup shows the exchange button; Tab cycles; a card removed and added from the keyboard.
    public void EditDeckCyclesSectionsAndMovesCards()
    {
        var c = EditDeck(out _, out var lpb);
        c.OnActivate();
        Frame();
        // The opening announcement reads the working deck "Fire" with its one card, then the Card
        // Library section and its first card.
        Says("speak: Deck editor. Fire. 1 of 60 cards, invalid. | queue: Card Library | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 2");
        // The exchange button's content starts inactive; after Setup, Deck options holds two
        // items, Sort and the exchange button.
        lpb.Setup("Exchange all unowned", 300);
        Frame(KeyCode.Tab);
        Says("speak: Deck options | queue: Sort, 1 of 2");
        Frame(KeyCode.DownArrow);
        Says("speak: Exchange all unowned, 300 Credits, 2 of 2");
        Frame(KeyCode.Return);
        Assert.Equal("Exchange", _clicked);
        // Tab moves through Card Library, Deck options, Category and Deck, then back to Card
        // Library.
        Frame(KeyCode.Tab);
        Says("speak: Category | queue: All, not selected, 1 of 2");
        Frame(KeyCode.Tab);
        Says("speak: Deck | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 1");
        // Enter on a card in the Deck list picks it up.
        Frame(KeyCode.Return);
        Says("speak: Holding Pikachu");
        Frame(KeyCode.Tab);
        Says("speak: Card Library | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 2");
        // Dropping it in the library removes it from the deck, so its library entry loses the "in
        // deck" part.
        Frame(KeyCode.Return);
        Says("speak: Removed Pikachu, 0 in deck | queue: Card Library | queue: Pikachu, Trainer, 2 owned, 1 of 2");
        Frame(KeyCode.Return);
        Says("speak: Holding Pikachu");
        Frame(KeyCode.Tab);
        Says("speak: Deck, empty");
        // Dropping the held card on the empty Deck adds it back; the library entry is then read,
        // as 1 of 2.
        Frame(KeyCode.Return);
        Says("speak: Added Pikachu, 1 in deck | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 2");
        // Escape deactivates the editor, after which Tab is silent.
        Frame(KeyCode.Escape);
        Assert.False(c.gameObject.activeSelf);
        Frame(KeyCode.Tab);
        Assert.Empty(Spoken());
    }

    [Fact] // AddCardOverlayScreen: Setup speaks the card; +/- change its count, Right flips; Escape closes it through OnDeActivate.
    public void AddCardOverlayAddsRemovesAndFlips()
    {
        var o = Root("AddCard").AddComponent<AddCardOverlayManager>();
        // The database manager is set before Stack runs, so both card rows are registered in it.
        CardDatabaseManager.instance = o.gameObject.AddComponent<CardDatabaseManager>();
        var pika = Stack("Pikachu", 1, 2, 1);
        o.stacks.Add(pika);
        // Charmander has no owned copies and none in the deck, so it reads as "0 in deck, not
        // owned".
        o.stacks.Add(Stack("Charmander", 2, 0, 0));
        o.Setup(pika, pika.Cards[0], AddCardOverlayManager.CardLocation.Collection, default, null);
        Frame();
        Says("speak: Card details | queue: Pikachu, Trainer, 1 in deck, 2 owned");
        // Equals adds a copy and Minus removes one: Pikachu goes 1 to 2 and back to 1.
        Frame(KeyCode.Equals);
        Says("speak: Added, 2 in deck");
        Frame(KeyCode.Minus);
        Says("speak: Removed, 1 in deck");
        // Right moves to the next stack in o.stacks.
        Frame(KeyCode.RightArrow);
        Says("speak: Charmander, Trainer, 0 in deck, not owned");
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Equals);
        Assert.Empty(Spoken());
    }

    [Fact] // DeckStatsOverlayScreen: OnActivate speaks the record and first button; Right, Enter clicks; Escape deactivates it.
    public void DeckStatsOverlayReadsRecordAndCloses()
    {
        // Reset sits at x 0 and Done at x 20, so Right moves from Reset to Done.
        var o = Overlay<DeckStatsOverlayController>("Reset", "Done");
        Set(o, "winsLabel", Loc(o, "5"));
        Set(o, "lossesLabel", Loc(o, "3"));
        Set(o, "winLossRatioLabel", Loc(o, "62%"));
        o.OnActivate();
        Frame();
        Says("speak: Deck stats. 5 wins, 3 losses, win rate 62% | queue: Reset, 1 of 2");
        Frame(KeyCode.RightArrow);
        Says("speak: Done, 2 of 2");
        Frame(KeyCode.Return);
        Assert.Equal("Done", _clicked);
        // Escape deactivates the overlay, and the following Enter is silent.
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // CraftAllConfirmOverlayScreen: OnActivate speaks header and cost; Enter confirms; Escape deactivates it.
    public void CraftAllConfirmOverlayConfirmsAndCloses()
    {
        var o = Overlay<CraftAllConfirmOverlay>("Exchange", "Cancel");
        // The cost label's text is read after the header, prefixed with "cost".
        Set(o, "headerLabel", Text(o.gameObject, "Header", "Exchange 3 cards?"));
        Set(o, "costLabel", Text(o.gameObject, "Cost", "900"));
        o.OnActivate();
        Frame();
        // Enter clicks the first button, Exchange, without any arrow key.
        Says("speak: Exchange 3 cards?. cost 900 | queue: Exchange, 1 of 2");
        Frame(KeyCode.Return);
        Assert.Equal("Exchange", _clicked);
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // DeckValidityOverlayScreen: OnActivate speaks summary and drawer lines with its close/exit buttons; Escape deactivates it.
    public void DeckValidityOverlayReadsProblemsAndCloses()
    {
        var o = Overlay<DeckValidityOverlay>("Close", "Exit");
        // The Close label is a LocText under the Close button; the exit button is wired
        // separately.
        Set(o, "leftCancelCloseLocText", Loc(o.transform.Find("Close"), "Close"));
        Set(o, "exitButton", o.transform.Find("Exit").GetComponent<Button>());
        Set(o, "bottomSummary", Loc(o, "2 problems"));
        var drawer = Child(o.gameObject, "Drawer");
        // Text lines inside the drawer are read after the summary.
        Text(drawer, "Line", "Deck has 58 cards");
        Set(o, "deckValidityDrawer", drawer.transform);
        o.OnActivate();
        Frame();
        Says("speak: Deck validation. 2 problems. Deck has 58 cards | queue: Close, 1 of 2");
        Frame(KeyCode.RightArrow);
        Says("speak: Exit, 2 of 2");
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // LandscapeDeckOptionsScreen: ShowPopup(name) speaks the deck and the first labelled option; Down, Enter; Escape deactivates it.
    public void LandscapeDeckOptionsWalksOptionsAndCloses()
    {
        var o = Overlay<LandscapeDeckOptions>("Rename", "Delete");
        // The unlabelled Icon button sits left of both options, so it counts among the items
        // (Rename is "2 of 3"), yet focus starts on the first labelled option.
        At(Button(o.gameObject, "Icon"), -20, 0);
        // deckNameText starts empty; the expected text takes the deck name from ShowPopup's
        // argument.
        Set(o, "deckNameText", Loc(o, ""));
        o.ShowPopup("Fire deck");
        Frame();
        Says("speak: Deck options. Fire deck | queue: Rename, 2 of 3");
        Frame(KeyCode.DownArrow);
        Says("speak: Delete, 3 of 3");
        Frame(KeyCode.Return);
        Assert.Equal("Delete", _clicked);
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // BnbPopupScreen: Activate speaks the popup's texts and first button; Right, Enter; Escape clicks its close button.
    public void BnbPopupReadsTextsAndCancels()
    {
        var o = Overlay<BuildAndBattlePurchaseOverlay>("Buy", "Close");
        // The title sits above the buttons, at y 50.
        At(Text(o.gameObject, "Title", "Buy a Build & Battle Box"), 0, 50);
        // Close is wired to OnDeActivate, so the overlay closes when Escape clicks Close.
        o.transform.Find("Close").GetComponent<Button>().onClick.AddListener(o.OnDeActivate);
        o.Activate();
        Frame();
        // Two frames run after Activate before the announcement is checked.
        Frame();
        Says("speak: Buy a Build & Battle Box | queue: Buy, 1 of 2");
        // Enter clicks Buy and focus stays on it, so Right then reaches Close.
        Frame(KeyCode.Return);
        Assert.Equal("Buy", _clicked);
        Frame(KeyCode.RightArrow);
        Says("speak: Close, 2 of 2");
        Frame(KeyCode.Escape);
        Assert.False(o.gameObject.activeSelf);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // BnbLobbyScreen: found by its poll, speaks header, progress, timer and first button; Down, Enter; hidden, it hands back.
    public void BnbLobbyFoundByPollWalksButtons()
    {
        var canvas = Root("Canvas");
        canvas.AddComponent<Canvas>();
        // The lobby is never activated directly; the frame's poll finds it under the Canvas.
        var c = Add<HUBBnbLobbyRunController>(canvas, "Lobby");
        Set(c, "lobbyHeaderText", Text(c.gameObject, "Header", "Round 2"));
        var timer = Add<BnbTimerDisplay>(c.gameObject, "Timer");
        Set(c, "timerDisplay", timer);
        Set(timer, "titleText", Text(timer.gameObject, "Title", "Ends in"));
        Set(timer, "timeLeftText", Text(timer.gameObject, "Left", "3d"));
        BnbDataManager.instance = canvas.AddComponent<BnbDataManager>();
        BnbDataManager.instance.eventMatchCount = 5;
        // Two match results out of eventMatchCount 5 give "2 of 5 matches".
        BnbDataManager.instance.matchResults.AddRange(new object[] { 1, 2 });
        // HomeButton lies outside the lobby controller and has no label, yet it is expected as
        // "Home" and, being higher, first.
        At(Button(canvas, "HomeButton"), 0, 100);
        At(Button(c.gameObject, "Play", "Play", () => _clicked = "Play"), 0, 0);
        Frame();
        Says("speak: Build and Battle lobby. Round 2. 2 of 5 matches. Ends in 3d | queue: Home, 1 of 2");
        Frame(KeyCode.DownArrow);
        Says("speak: Play, 2 of 2");
        Frame(KeyCode.Return);
        Assert.Equal("Play", _clicked);
        // Hiding the lobby's GameObject is enough for the screen to hand back.
        c.gameObject.SetActive(false);
        Frame(KeyCode.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // BnbPlaySection: the home screen in Build and Battle speaks the instructions; Right pages, Down reads Play with its fee, Enter plays.
    public void BnbPlaySectionPagesInstructionsAndPlays()
    {
        var root = Root("PlayScreen");
        var home = root.AddComponent<TPCI.UI.MenuCarousel.HUBPlayScreenController>();
        Set(home, "gameModeController", Add<HUBGameModeController>(root, "Modes"));
        // Build and Battle is selected through the BladesAndBows gameplay type, as named in the
        // game.
        HUBGameModeController.gameplayType = MatchLogic.GameplayType.BladesAndBows;
        var hub = Add<HUBBnBBuyInScreenController>(root, "BuyIn");
        var screen = Add<BnbBuyInScreen>(hub.gameObject, "Screen");
        var carousel = Add<InstructionCarousel>(screen.gameObject, "Carousel");
        var caption = Text(carousel.gameObject, "Caption", "Build a deck from a box");
        Set(carousel, "captionDisplay", caption);
        // The two pip toggles give the page count; the first one on means page 1 of 2.
        var pips = new[] { Add<Toggle>(carousel.gameObject, "Pip1"), Add<Toggle>(carousel.gameObject, "Pip2") };
        pips[0].isOn = true;
        // This listener stands in for the carousel's page change: it swaps the caption and moves
        // the pip, and Right is expected to click it.
        Button(carousel.gameObject, "NextButton", null, () => { caption.text = "Win matches for prizes"; pips[0].isOn = false; pips[1].isOn = true; });
        var buy = Add<BnbEventBuyInButton>(screen.gameObject, "EventBuyIn");
        Set(buy, "button", Button(buy.gameObject, "Button", "Play", () => _clicked = "Play"));
        // The Fee text on the buy-in button is read after the button's label, as "Play, 500".
        Text(buy.gameObject, "Fee", "500");
        Set(screen, "instructionCarousel", carousel);
        Set(screen, "eventBuyInButton", buy);
        var timer = Add<BnbTimerDisplay>(hub.gameObject, "Timer");
        Set(timer, "titleText", Text(timer.gameObject, "Title", "Ends in"));
        Set(timer, "timeLeftText", Text(timer.gameObject, "Left", "2d"));
        Set(hub, "timerDisplay", timer);
        Set(hub, "buyInScreen", screen);
        home.OnActivate();
        Frame();
        Assert.EndsWith("Instructions, page 1 of 2, Build a deck from a box", SpokenText()); // "Home" and the timer only on the first entry
        Frame(KeyCode.RightArrow);
        // A second frame runs after Right before the new page is expected.
        Frame();
        Says("speak: page 2 of 2, Win matches for prizes");
        Frame(KeyCode.DownArrow);
        Says("speak: Play, 500");
        Frame(KeyCode.Return);
        Assert.Equal("Play", _clicked);
        // After OnDeactivate, Up is silent.
        home.OnDeactivate();
        Frame(KeyCode.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // Deck select rules: another controller's OnDeactivate is ignored; Up past the top row reaches the grouping tabs; in a challenge Escape leaves.
    public void DeckSelectKeepsItsOwnControllerAndLeavesInChallenge()
    {
        var c = DeckSelect(out _);
        var tabs = Child(c.gameObject, "Grouping");
        Text(Add<Toggle>(tabs, "Standard").gameObject, "Label", "Standard");
        Set(c, "deckGroupingToggleGroup", tabs.transform);
        // With returnToFriendJoinMatchButton set, Escape is expected to leave the deck select
        // screen.
        Set(c, "returnToFriendJoinMatchButton", Button(c.gameObject, "Return", "Return"));
        c.OnActivate();
        Frame();
        Spoken();
        // A different controller's OnDeactivate must not end navigation on this one, so Up still
        // works afterwards.
        Root("Other").AddComponent<HUBDeckSelectController>().OnDeactivate();
        // Up from the top row reaches the grouping toggles.
        Frame(KeyCode.UpArrow);
        Says("speak: Deck grouping | queue: Standard, not selected, 1 of 1");
        Frame(KeyCode.Escape);
        Assert.False(c.gameObject.activeSelf);
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // Deck editor rules: Enter in the list a card came from cancels; a full deck refuses the card; Escape drops a held card;
    // Back while the game can't exit yet leaves the editor open until the game runs the kept exit.
    public void EditDeckCancelsAndRefusesAFullDeck()
    {
        var c = EditDeck(out _, out _);
        DeckValidationManager.instance = c.gameObject.AddComponent<DeckValidationManager>();
        // deckSize 1 with the one card already in the working deck makes the deck full.
        DeckValidationManager.instance.deckSize = 1;
        c.OnActivate();
        Frame();
        Spoken();
        // Enter picks up the library card, and a second Enter in the same list cancels the hold.
        Frame(KeyCode.Return);
        Frame(KeyCode.Return);
        Says("speak: Holding Pikachu | speak: Cancelled holding Pikachu");
        // The card is picked up again and carried to the Deck list, where Enter is refused and
        // focus returns to the library card.
        Frame(KeyCode.Return);
        Frame(KeyCode.Tab);
        Spoken();
        Frame(KeyCode.Return);
        Says("speak: Can't add Pikachu right now, the deck is full | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 2");
        // After one more pickup, Escape drops the held card; the working deck size stays 1.
        Frame(KeyCode.Return);
        Spoken();
        Frame(KeyCode.Escape);
        Says("speak: Cancelled holding Pikachu");
        Assert.Equal(1, c.DataDeck.WorkingDeck.size);
        // With canExit false, Escape leaves the editor open; calling the pendingExit it kept
        // closes it.
        c.canExit = false;
        Frame(KeyCode.Escape);
        Assert.True(c.gameObject.activeSelf);
        c.pendingExit();
        Assert.False(c.gameObject.activeSelf);
        Frame(KeyCode.Tab);
        Assert.Empty(Spoken());
    }

    [Fact] // Deck editor rules: I on a library card opens its details through the drawer's scroll; after a category change
    // the library says it is loading until the drawer's new cards arrive, then reads the first.
    public void EditDeckOpensLibraryDetailsAndWaitsForANewCategory()
    {
        var c = EditDeck(out var pika, out _);
        var o = Add<AddCardOverlayManager>(c.gameObject, "AddCard");
        var stub = Add<CardStubParts>(c.gameObject, "PikachuStub");
        stub.CardButton = Button(stub.gameObject, "CardButton", null, () => o.Setup(pika, pika.Cards[0], AddCardOverlayManager.CardLocation.Collection, default, null));
        c.CollectionDrawer.cardButtons["c1"] = stub;
        var cats = c.GetComponentInChildren<GlobalCategorySelector>();
        // Choosing Trainer sets the category and empties the drawer's cards, so the library has no
        // cards until new ones are assigned.
        cats.transform.Find("Trainer").GetComponent<Toggle>().onValueChanged.AddListener(on =>
        {
            cats.CurrentVal = CardCategory.Trainer;
            c.CollectionDrawer.cards = new List<ArchetypeDBCards>();
        });
        c.OnActivate();
        Frame();
        Spoken();
        Frame(KeyCode.I);
        Says("speak: Card details | queue: Pikachu, Trainer, 1 in deck, 2 owned");
        Frame(KeyCode.Escape);
        Frame();
        Spoken();
        // From the library, two Tabs reach Category, Right moves to Trainer and Enter selects it.
        Frame(KeyCode.Tab); Frame(KeyCode.Tab); Frame(KeyCode.RightArrow); Frame(KeyCode.Return);
        Spoken();
        // Two more Tabs pass Deck and land on the emptied library, which says it is loading.
        Frame(KeyCode.Tab); Frame(KeyCode.Tab);
        Says("speak: Deck | queue: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 1 | speak: Card Library, loading");
        // No frame runs here; the new first card is expected as soon as cards is assigned. Potion
        // has none in the deck, so only "1 owned" is read.
        c.CollectionDrawer.cards = new List<ArchetypeDBCards> { Stack("Potion", 3, 1, 0) };
        Says("queue: Potion, Trainer, 1 owned, 1 of 1");
        c.OnDeactivate();
    }

    [Fact] // Add card rules, over the editor: Setup while open reads the new card; Minus with none in the deck says so; Escape resumes the editor.
    public void AddCardOverEditorRereadsRefusesAndHandsBack()
    {
        var c = EditDeck(out var pika, out _);
        c.OnActivate();
        Frame();
        var o = Add<AddCardOverlayManager>(c.gameObject, "AddCard");
        // Opening from the Deck location, then calling Setup again while the overlay is open,
        // rereads at once without a frame.
        o.Setup(pika, pika.Cards[0], AddCardOverlayManager.CardLocation.Deck, default, null);
        Frame();
        Spoken();
        var charm = c.CollectionDrawer.cards[1];
        o.Setup(charm, charm.Cards[0], AddCardOverlayManager.CardLocation.Collection, default, null);
        Says("speak: Charmander, Trainer, 0 in deck, 1 owned");
        // Charmander has no copies in the deck, so Minus only reports that.
        Frame(KeyCode.Minus);
        Says("speak: None in deck");
        // Escape plus one frame returns to the editor, which rereads its focused library card.
        Frame(KeyCode.Escape);
        Frame();
        Says("speak: Pikachu, Trainer, 1 in deck, 2 owned, 1 of 2");
        c.OnDeactivate();
    }

    [Fact] // Bnb popup rule: buttons that show after the popup opened are announced once they appear.
    public void BnbPopupAnnouncesLateButtonsOnly()
    {
        var o = Overlay<BuildAndBattleBoxOpeningPopup>();
        // The popup starts with a title and no buttons.
        Text(o.gameObject, "Title", "Opening box");
        o.Activate();
        Frame();
        Frame();
        Says("speak: Opening box");
        // A button added after the popup opened is announced on the next frame, after the title is
        // repeated.
        Button(o.gameObject, "Continue", "Continue");
        Frame();
        Says("speak: Opening box | queue: Continue, 1 of 1");
        o.OnDeActivate();
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    /// <summary>
    /// Clears the singletons and the two static collections the deck select test fills, then runs
    /// the base cleanup.
    /// </summary>
    public override void Dispose()
    {
        CardDatabaseManager.instance = null; BnbDataManager.instance = null; DeckValidationManager.instance = null; LocalizationManager.Instance = null;
        HUBGameModeController.orderedGameModes.Clear(); HUBDeckSelectController.activeDecks.Clear();
        base.Dispose();
    }

    /// <summary>
    /// Compares the speech since the last check as one " | "-joined string and passes the actual
    /// text as the failure message.
    /// </summary>
    private static void Says(string expected) { var s = SpokenText(); Assert.True(s == expected, s); }

    /// <summary>
    /// Alpha (invalid, x 0) and Beta (valid, x 10) are listed as active entries. The Create button
    /// at x -10 is wired as the list's createDeckPrefab. The panel holds one "Edit deck" button.
    /// </summary>
    private HUBDeckSelectController DeckSelect(out DeckSelectEntry b)
    {
        var root = Root("DeckSelect");
        var c = root.AddComponent<HUBDeckSelectController>();
        var list = Add<DeckSelectList>(root, "List");
        var create = Child(list.gameObject, "CreateDeck");
        At(Button(create, "Create", "Create a deck"), -10, 0);
        Set(list, "createDeckPrefab", create);
        Entry(list, "Alpha", false, 0);
        b = Entry(list, "Beta", true, 10);
        var panel = Add<DeckSelectPanel>(root, "Panel");
        Button(panel.gameObject, "EditButton", "Edit deck");
        Set(c, "deckList", list);
        Set(c, "deckPanel", panel);
        return c;
    }

    /// <summary>
    /// The working deck "Fire" has size 1 and holds Pikachu; the collection holds Pikachu (2 owned,
    /// 1 in deck) and Charmander (1 owned). Sort sits at y 100 and the category toggles at y 50,
    /// each at x equal to its name's length (All 3, Trainer 7).
    /// </summary>
    private HUBEditDeckController EditDeck(out ArchetypeDBCards pika, out LabeledPurchaseButton lpb)
    {
        var root = Root("EditDeck");
        var c = root.AddComponent<HUBEditDeckController>();
        CardDatabaseManager.instance = root.AddComponent<CardDatabaseManager>();
        pika = Stack("Pikachu", 1, 2, 1);
        c.DataDeck = new DataDeck { WorkingDeck = new DeckInfo { deckName = "Fire", size = 1 }, cards = { pika } };
        c.CollectionDrawer = new CollectionDrawer { cards = { pika, Stack("Charmander", 2, 1, 0) } };
        At(Button(root, "Sort", "Sort"), 0, 100);
        var cats = Add<GlobalCategorySelector>(root, "Categories");
        foreach (var n in new[] { "All", "Trainer" }) { var t = Add<Toggle>(cats.gameObject, n); Text(t.gameObject, "Label", n); At(t, n.Length, 50); }
        lpb = Add<LabeledPurchaseButton>(Add<CraftUnownedCardsButtonController>(root, "Craft").gameObject, "Purchase");
        var content = Child(lpb.gameObject, "Content");
        var b = Button(content, "ExchangeButton", null, () => _clicked = "Exchange");
        At(b, 50, 100);
        // The exchange content starts inactive, so its button stays out of navigation until Setup
        // shows it.
        content.SetActive(false);
        Set(lpb.GetComponentInParent<CraftUnownedCardsButtonController>(), "purchaseButton", lpb);
        Set(lpb, "button", b);
        Set(lpb, "buttonContent", content);
        Set(lpb, "buttonLabel", Text(content, "Label", ""));
        Set(lpb, "costLabel", Text(content, "Cost", ""));
        return c;
    }

    /// <summary>
    /// Card ids are "c" plus the number. The row is registered only when a CardDatabaseManager
    /// already exists, and an inDeck of 0 leaves deckQuantities without an entry.
    /// </summary>
    private static ArchetypeDBCards Stack(string name, int id, int owned, int inDeck)
    {
        var row = new CardDataRow { CardID = "c" + id, ArchetypeID = id, LocalizedCardName = name, Category = CardCategory.Trainer };
        if (CardDatabaseManager.instance != null) CardDatabaseManager.instance.cards[row.CardID] = row;
        var s = new ArchetypeDBCards { Cards = { row } };
        s.ownedQuantities["c" + id] = owned;
        if (inDeck > 0) s.deckQuantities["c" + id] = inDeck;
        return s;
    }

    private static void At(Component c, float x, float y)
    {
        // For At(b, 50, 100) the centre is (54, 104) and the corners span (50, 100) to (58, 108),
        // an 8-unit square.
        c.transform.position = new Vector3(x + 4, y + 4);
        ((RectTransform)c.transform).SetWorldCorners(new Vector3(x, y), new Vector3(x + 8, y + 8));
    }

    /// <summary>
    /// Name of the last button clicked, written by the listeners the fixtures attach.
    /// </summary>
    private string _clicked;

    /// <summary>
    /// Buttons are placed 20 units apart along x in argument order, and each click records its own
    /// name in _clicked.
    /// </summary>
    private T Overlay<T>(params string[] buttons) where T : Component
    {
        var o = Root(typeof(T).Name).AddComponent<T>();
        for (int i = 0; i < buttons.Length; i++) { var n = buttons[i]; At(Button(o.gameObject, n, n, () => _clicked = n), i * 20, 0); }
        return o;
    }

    private static LocText Loc(Component parent, string text)
    {
        var t = Add<LocText>(parent.gameObject, "Loc");
        t.CurrentText = text;
        return t;
    }

    /// <summary>
    /// The entry is added to ActiveDeckEntries and placed at x, which fixes its place in the arrow
    /// order.
    /// </summary>
    private static DeckSelectEntry Entry(DeckSelectList list, string name, bool valid, float x)
    {
        var e = Add<DeckSelectEntry>(list.gameObject, name);
        e.storedDeck = new DeckInfo { deckName = name, isValid = valid };
        At(e, x, 0);
        list.ActiveDeckEntries.Add(e);
        return e;
    }
}
