/*
 * Tests the spoken navigation of the shop and card dex screens. Each test builds a small Unity
 * hierarchy in code, activates the game's screen controller, presses keys through Frame, and
 * compares the joined speech with an expected string. The constructor installs a localization
 * table and an empty card database. Dispose puts those back, along with the overlay manager and
 * the loaded series and set ids that DexScene and carousel navigation change. In the expected
 * strings, position set through At, not creation order, decides which control is read first.
 */
using System;
using System.Collections.Generic;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using CardDatabase.DataAccess;
using SharedLogicUtils.source.CardDex;
using SharedLogicUtils.source.DataTypes;
using TPCI.Rainier.CardDex;
using Xunit;

public class ShopCardDexTests : MainModTest
{
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the singletons that were
    /// in place before the constructor swaps them.
    /// </summary>
    readonly LocalizationManager _loc = LocalizationManager.Instance;
    readonly CardDatabaseManager _db = CardDatabaseManager.instance;
    readonly OverlayManager _overlays = OverlayManager.instance;
    /// <summary>
    /// DexScene writes these two statics, and the carousel test moves LoadedSetId to sv2, so they
    /// are captured here for Dispose to restore.
    /// </summary>
    readonly (string, string) _loaded = (HUBCardDexScreenController.LoadedSeriesId, HUBCardDexScreenController.LoadedSetId);

    // Set names in the localization table and an empty card database, both put back (with the loaded set) after.
    public ShopCardDexTests()
    {
        // The set names Base Set and Paldea Evolved appear in speech only through this table,
        // under keys that pair with the set ids sv1 and sv2 that DexScene loads.
        LocalizationManager.Instance = new LocalizationManager { strings = { ["tcg_sv"] = "Scarlet & Violet", ["tcg_sv1"] = "Base Set", ["tcg_sv2"] = "Paldea Evolved" } };
        // A fresh database on its own object: Stacks() writes rows into its cards dictionary, so
        // every test starts with no cards.
        CardDatabaseManager.instance = Root("CardDatabase").AddComponent<CardDatabaseManager>();
    }

    /// <summary>
    /// OverlayManager.instance is restored even in tests that never replace it, which is harmless
    /// because its original value was captured.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        LocalizationManager.Instance = _loc;
        CardDatabaseManager.instance = _db;
        OverlayManager.instance = _overlays;
        (HUBCardDexScreenController.LoadedSeriesId, HUBCardDexScreenController.LoadedSetId) = _loaded;
    }

    [Fact] // HUBShopScreen: products, a tutorial spotlight until the tutorial ends, the tab row switching pages, the redeem
           // page with its scan result and rewards.
    public void ShopReadsTabsProductsAndRedeemPage()
    {
        // Every product's buy button increments this through onBuy. The check further down expects
        // exactly one click, from Enter on Elite Box.
        int bought = 0;
        var (shop, redeem, list) = ShopScene(() => bought++);
        shop.OnActivate();
        Frame();
        // The first frame after activation reads the screen and current tab, then queues the
        // collection title and the first product with its place in the row.
        Assert.Equal("speak: Shop, Featured | queue: Daily deals | queue: Booster Bundle, 500, 1 of 2", SpokenText());
        // While the Featured toggle is spotlighted, it is the only control offered, hence 1 of 1.
        // EndTutorial releases it before the walk continues.
        var spotlight = Spotlight(shop.GetComponentInChildren<Toggle>());
        Assert.Equal("speak: Featured, checked, 1 of 1", SpokenText());
        EndTutorial(spotlight);
        Frame();
        // Down leaves the tab row for the page, which reads the collection title again before the
        // product.
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Daily deals | queue: Booster Bundle, 500, 1 of 2", SpokenText());
        // Right moves from Booster Bundle at x 0 to Elite Box at x 100. Enter then clicks Elite
        // Box, giving bought == 1.
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Elite Box, 1200, 2 of 2", SpokenText());
        Assert.Equal(1, bought);
        // Up returns to the tab row and Right reaches Redeem. Enter turns its toggle on, and the
        // listener from ShopScene then shows the redeem page; the extra Frame lets that change be
        // read.
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Frame();
        Assert.Equal("speak: Featured, selected, 1 of 2 | speak: Redeem, not selected, 2 of 2 | speak: Redeem, selected, 2 of 2", SpokenText());
        // Down enters the redeem page and reads its heading and the empty field, whose placeholder
        // gives "Enter code, blank". Tab moves to the next group, which holds only the Submit
        // button (1 of 1).
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Tab);
        Assert.Equal("speak: Redeem a code | queue: Enter code, blank, edit field | speak: Redeem, 1 of 1", SpokenText());
        // The status text is set before PlayScanFXAnimations, and "Code accepted" is the first
        // thing read after it.
        Set(redeem, "_codeStatusMessage", Loc(redeem.gameObject, "Status", "Code accepted"));
        redeem.PlayScanFXAnimations(3);
        Frame();
        // The scanned item sits at y -100, below Submit (-50) and above Collect all (-150), which
        // makes it 1 of 2 in the rewards group.
        var item = At(Child(list.gameObject, "Item").AddComponent<ScannedCardListViewItem>(), 0, -100);
        Set(item, "_rewardHeaderTextView", Loc(item.gameObject, "Header", "Pikachu deck"));
        // The delete button is wired to the redeem screen's handler, and it is read as "remove"
        // after the item's header.
        Button(item.gameObject, "Delete").onClick.AddPersistentListener(redeem, "OnClickDeleteIcon");
        At(Button(redeem.gameObject, "CollectAll", "Collect all"), 0, -150).onClick.AddPersistentListener(redeem, "OnClickCollectAllButton");
        // Setting count and firing onListUpdated stands for a list refresh. That refresh produces
        // "Reward added" and the queued rewards group.
        list.count = 1;
        list.onListUpdated.Invoke();
        Assert.Equal("speak: Code accepted | speak: Reward added | queue: Rewards | queue: Pikachu deck, remove, 1 of 2", SpokenText());
        // After OnDeactivate, the same arrow key yields no speech.
        shop.OnDeactivate();
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // ShopProductOverlayScreen: header, contents, the purchase and odds buttons; Back closes the overlay.
    public void ProductOverlayReadsHeaderContentsAndButtons()
    {
        // Counts clicks on the odds button only. The header's own buy button has no action.
        int odds = 0;
        var root = Root("ProductOverlay");
        root.SetActive(false);
        var ov = root.AddComponent<ShopProductOverlay>();
        // The header product at x 0 is control 1 of 2, and the odds button at x 100 is 2 of 2.
        ov.productHeader = Product(root, "Booster Bundle", "500", 0);
        ov.productItemHolder = Child(root, "Items").transform;
        var slot = Add<ProductItemSummarySlot>(ov.productItemHolder.gameObject, "Slot");
        // The spoken count is numberOfItems (6), not the item's amount (1): "Contains booster pack
        // times 6".
        Set(slot, "currentItem", new ItemData { itemType = ItemData.ItemType.Booster, amount = 1 });
        Set(slot, "numberOfItems", 6);
        // The button is given no label text, so the name "Booster pack odds" comes from its role
        // as boosterButton.
        ov.boosterButton = At(Button(root, "Odds", null, () => odds++), 100, 0).gameObject;
        ov.OnActivate();
        Frame();
        Assert.Equal("speak: Booster Bundle, 500 | queue: Contains booster pack times 6 | queue: Booster Bundle, 500, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Booster pack odds, 2 of 2", SpokenText());
        Assert.Equal(1, odds);
        // Escape closes the overlay by deactivating its root. The frames after it check that
        // arrows no longer speak.
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        Frame();
        Frame(KeyCode.LeftArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // BundlesOverlayScreen: the bundles in reading order; a new page is taken in silently, focus starting over; Back closes it.
    public void BundlesOverlayWalksProductsAndPages()
    {
        int bought = 0;
        var root = Root("Bundles");
        root.SetActive(false);
        var ov = root.AddComponent<BundlesOverlay>();
        // Deck Bundle is created first but placed at x 100, while Trainer Kit at x 0 is read as 1
        // of 2. This shows that order follows position.
        Product(root, "Deck Bundle", "800", 100);
        var first = Product(root, "Trainer Kit", "300", 0, () => bought++);
        ov.OnActivate();
        Frame();
        // Enter clicks the focused Trainer Kit, which increments bought.
        Frame(KeyCode.Return);
        Assert.Equal("speak: All bundles | queue: Trainer Kit, 300, 1 of 2", SpokenText());
        Assert.Equal(1, bought);
        // Unity defers Destroy, so the Frame below is what lets the overlay see the changed set.
        // The new product at x 200 sorts after Deck Bundle.
        UnityEngine.Object.Destroy(first.gameObject);
        Product(root, "Card Sleeves", "50", 200);
        Frame();
        // The first Right lands on Deck Bundle as 1 of 2, not 2 of 2, showing that focus started
        // over after the silent rescan.
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Deck Bundle, 800, 1 of 2 | speak: Card Sleeves, 50, 2 of 2", SpokenText());
        // Escape closes the overlay. The Frame and Left after it must produce nothing.
        Frame(KeyCode.Escape);
        Frame();
        Frame(KeyCode.LeftArrow);
        Assert.False(root.activeSelf);
        Assert.Empty(Spoken());
    }

    [Fact] // HUBCardDexScreen: summary and the card grid (by the scroller's columns), up into the view controls and the
    // sort picker and the set carousel (Left/Right cycle sets); Enter on a card opens its detail overlay, closing it returns.
    public void CardDexWalksGridViewAndCarousel()
    {
        string sortedBy = null;
        var dex = DexScene(by => sortedBy = by);
        dex.OnActivate();
        Frame();
        // The opening frame reads the screen with series and set names, the collection group, and
        // the first card. That card's "2 owned" comes from Stacks() and its "1 of 5" from the five
        // rows.
        Assert.Equal("speak: Card Dex, Scarlet & Violet, Base Set | queue: Card collection | queue: Sprigatito, Basic Pokémon, 2 owned, number 1, 1 of 5", SpokenText());
        // Right moves from index 0 to card 2. Down adds the three columns to reach card 5 (index 1
        // + 3 = 4). The second Down has no row below, so it says nothing.
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Card 2, Basic Pokémon, not owned, number 2, 2 of 5 | speak: Card 5, Basic Pokémon, not owned, number 5, 5 of 5", SpokenText());
        // Enter opens the detail overlay held by OverlayManager.instance, which reads card 5 with
        // its set name.
        Frame(KeyCode.Return);
        Assert.Equal("speak: Card details | queue: Card 5, Basic Pokémon, Base Set, not owned, exchangeable", SpokenText());
        // After Escape closes the overlay, Up goes back three places to card 2. A second Up leaves
        // the grid for the view controls, landing on Sort, the second of two.
        Frame(KeyCode.Escape);
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.UpArrow);
        Assert.Equal("speak: Card 2, Basic Pokémon, not owned, number 2, 2 of 5 | speak: View | queue: Sort, 2 of 2", SpokenText());
        // Enter on Sort brings up the sort overlay, which is read on the next frame. Down moves
        // from Name (y -40) to Number (y -60). Enter calls sortBy("Number"). Escape and Frame
        // return focus to Sort.
        Frame(KeyCode.Return);
        Frame();
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Return);
        Frame(KeyCode.Escape);
        Frame();
        Assert.Equal("speak: Sort by | queue: Name, 1 of 2 | speak: Number, 2 of 2 | speak: Sort, 2 of 2", SpokenText());
        Assert.Equal("Number", sortedBy);
        // Up reaches the carousel, and Right cycles it to sv2, which updates the static
        // LoadedSetId before any speech.
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.RightArrow);
        Assert.Equal("sv2", HUBCardDexScreenController.LoadedSetId);
        Frame();
        Frame(KeyCode.LeftArrow);
        // sv2 has no CardProgress set, so it reads 0 of 190, and HasNewCards adds "new cards".
        // Left cycles back to Base Set.
        Assert.Equal("speak: Sets | queue: Base Set, 10 of 200 collected, set 1 of 2 | speak: Paldea Evolved, 0 of 190 collected, new cards, set 2 of 2 | speak: Base Set, 10 of 200 collected, set 1 of 2", SpokenText());
        // Once the dex is deactivated, Left yields no speech.
        dex.OnDeactivate();
        Frame(KeyCode.LeftArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // CardDexCardOverlayScreen: the card, Left/Right flip the stack, Down to exchange and details; Back closes it.
    public void CardOverlayFlipsStackAndWalksSections()
    {
        var ov = CardOverlay();
        var stacks = Stacks();
        // Setup takes the first stack before the stacks list is assigned. Right and Left then step
        // through that list and back, reading card 2 and then Sprigatito again.
        ov.Setup(stacks[0]);
        ov.stacks = stacks;
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.LeftArrow);
        Assert.Equal("speak: Card details | queue: Sprigatito, Basic Pokémon, Base Set, 2 owned, exchangeable | speak: Card 2, Basic Pokémon, Base Set, not owned, exchangeable | speak: Sprigatito, Basic Pokémon, Base Set, 2 owned, exchangeable", SpokenText());
        // The three Downs reach the Exchange button, the Details section with its hit points, and
        // then the type line built from the row: Grass, retreat cost 1, and "none" for the
        // weakness and resistance the row never sets.
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Exchange | speak: Details | queue: 70 hit points | speak: Type Grass. Weakness none. Resistance none. Retreat cost 1", SpokenText());
        // Escape hides the overlay's own object, after which Right is silent.
        Frame(KeyCode.Escape);
        Assert.False(ov.gameObject.activeSelf);
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // CraftCardOverlayScreen over the card overlay: count up/down with cost, the minimum, confirm; when the game
    // hides it with one more owned, the card overlay says "Exchanged" and reads the card.
    public void CraftPopupStepsCountConfirmsAndHandsBack()
    {
        var ov = CardOverlay();
        var stacks = Stacks();
        ov.Setup(stacks[0]);
        // A closed popup with an animated panel. The test opens it directly with
        // ShowPurchasePopup.
        var popup = Root("PurchasePopup").AddComponent<CardPurchasePopupParts>();
        popup.AnimatedSetActive = Add<AnimatedSetActive>(popup.gameObject, "Panel");
        popup.gameObject.SetActive(false);
        // numOwned and calculatedCurrencyAmount are read as "2 owned" and "cost 100 Credits". The
        // cost stays 100 at every count because the test never recomputes it.
        Set(popup, "numOwned", 2);
        Set(popup, "calculatedCurrencyAmount", 100);
        // Discards the card overlay's reading so that the assertion starts with the popup.
        Spoken();
        popup.ShowPurchasePopup();
        // Up raises the count to 2. Down lowers it to 1. A second Down at the floor says
        // "Minimum". Enter confirms with "Exchanging", and the Up after it adds nothing.
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Return);
        Frame(KeyCode.UpArrow);
        Assert.Equal("speak: Exchange. 1 card, cost 100 Credits, 2 owned | speak: 2 cards, cost 100 Credits | speak: 1 card, cost 100 Credits | speak: Minimum | speak: Exchanging", SpokenText());
        // Both counts go up before HidePurchasePopup. The card line that follows "Exchanged" reads
        // 3 owned from the stack's ownedQuantities.
        Set(popup, "numOwned", 3);
        stacks[0].ownedQuantities["sv1-1"] = 3;
        popup.HidePurchasePopup();
        Assert.Equal("speak: Exchanged | queue: Sprigatito, Basic Pokémon, Base Set, 3 owned, exchangeable", SpokenText());
        // Closing the card overlay leaves the router, so Right speaks nothing.
        ov.ClosePurchaseCardOverlay();
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    // ---- scene helpers ----

    static T At<T>(T c, float x, float y) where T : Component { c.transform.position = new Vector3(x, y); return c; }

    /// <summary>
    /// Sets only CurrentText on the added LocText. This is the text that appears in the expected
    /// speech for these fields.
    /// </summary>
    static LocText Loc(GameObject parent, string name, string text) { var l = Add<LocText>(parent, name); l.CurrentText = text; return l; }

    /// <summary>
    /// The title names the object and also serves as itemSetId. The buy button gets no label, so a
    /// product is read as "title, cost", for example "Booster Bundle, 500". x orders products left
    /// to right.
    /// </summary>
    static ShopProductController Product(GameObject parent, string title, string cost, float x, Action onClick = null)
    {
        var p = At(Add<ShopProductController>(parent, title), x, 0);
        p.titleText = Loc(p.gameObject, "Title", title);
        p.costTxt = Loc(p.gameObject, "Cost", cost);
        p.itemSetId = title;
        p.purchaseButton = Button(p.gameObject, "Buy", null, onClick);
        return p;
    }

    // The shop: a Featured and a Redeem tab (toggling one shows its page, as the game's PageDragManager does), a
    // Featured page with one collection of two products, and the redeem page (code field, Redeem, the scanned list).
    (HUBShopScreenController, ShopPageCodeCardScreen, ScannedCardListView) ShopScene(Action onBuy)
    {
        var root = Root("HUBShop");
        var shop = root.AddComponent<HUBShopScreenController>();
        var pdm = Add<PageDragManager>(root, "Pages");
        // The builder carries the same PageDragManager whose screens list and currentPage the tab
        // listener below updates.
        shop.builder = new ShopBuilder { pageDragManager = pdm };
        var featured = Child(pdm.gameObject, "Featured").AddComponent<ShopPageSubScreen>();
        var deals = Add<ShopProductCollection>(featured.gameObject, "Deals");
        Set(deals, "titleText", Loc(deals.gameObject, "Title", "Daily deals"));
        // Booster Bundle at x 0 and Elite Box at x 100 make a two-item row, read as 1 of 2 and 2
        // of 2.
        Product(deals.gameObject, "Booster Bundle", "500", 0, onBuy);
        Product(deals.gameObject, "Elite Box", "1200", 100, onBuy);
        var redeem = Child(pdm.gameObject, "Redeem").AddComponent<ShopPageCodeCardScreen>();
        var field = At(Add<TMP_InputField>(redeem.gameObject, "CodeField"), 0, 0);
        // The placeholder text is what an empty field is read by, in "Enter code, blank, edit
        // field".
        field.placeholder = Text(field.gameObject, "Placeholder", "Enter code");
        Set(redeem, "_scanResultInputField", field);
        // Submit sits at y -50, between the field (y 0) and the scanned items that tests add at y
        // -100.
        At(Button(redeem.gameObject, "Submit", "Redeem"), 0, -50).onClick.AddPersistentListener(redeem, "OnClickSubmitButton");
        var list = Add<ScannedCardListView>(redeem.gameObject, "Scanned");
        Set(redeem, "_scannedCardListView", list);
        // List order must match the tab page numbers 0 and 1. The redeem page starts hidden, so
        // only Featured is read at first.
        pdm.screens.AddRange(new[] { featured.gameObject, redeem.gameObject });
        redeem.gameObject.SetActive(false);
        var tabs = Add<ToggleGroup>(root, "Tabs");
        // Tabs sit at y 100 above the pages and at x page * 100, so Featured comes before Redeem.
        // Only page 0 starts on.
        foreach (var (name, page) in new[] { ("Featured", 0), ("Redeem", 1) })
        {
            var t = At(Add<Toggle>(tabs.gameObject, name), page * 100, 100);
            Text(t.gameObject, "Label", name);
            t.gameObject.AddComponent<PageDragTab>().toggle = t;
            t.group = tabs;
            t.isOn = page == 0;
            // Off events are ignored. Turning Redeem on (page 1) sets currentPage to 1 and
            // activates screens[1] only. Each listener keeps its own page because foreach
            // variables are fresh per iteration.
            t.onValueChanged.AddListener(on => { if (!on) return; pdm.currentPage = page; for (int i = 0; i < pdm.screens.Count; i++) pdm.screens[i].SetActive(i == page); });
        }
        return (shop, redeem, list);
    }

    // Five Basic Pokémon of set sv1, the first owned twice, each in the card database.
    static List<ArchetypeDBCards> Stacks()
    {
        // Ids run sv1-1 to sv1-5 with display numbers 1 to 5. Only card 1 is named Sprigatito, and
        // every card carries HP 70, Grass typing and retreat cost 1.
        var list = new List<ArchetypeDBCards>();
        for (int i = 1; i <= 5; i++)
        {
            var row = new CardDataRow { CardID = "sv1-" + i, LocalizedCardName = i == 1 ? "Sprigatito" : "Card " + i, DisplayCardNumber = "" + i, CardSetID = "sv1", CardStage = "Basic", HP = 70, CardTyping = "Grass", RetreatCost = 1 };
            // Rows go into the constructor's database keyed by CardID. A second call in one test
            // overwrites the same five keys.
            CardDatabaseManager.instance.cards[row.CardID] = row;
            list.Add(new ArchetypeDBCards { Cards = { row } });
        }
        // Only the first stack records an owned count (2), so cards 2 to 5 read "not owned".
        list[0].ownedQuantities["sv1-1"] = 2;
        return list;
    }

    // The card detail overlay, closed, with its exchange button.
    CardDexPurchaseCardOverlayManager CardOverlay()
    {
        // Starts inactive, like a closed overlay. The purchase parts hang under the Exchange
        // button that Down reaches in the overlay.
        var root = Root("CardOverlay");
        root.SetActive(false);
        var ov = root.AddComponent<CardDexPurchaseCardOverlayManager>();
        Set(ov, "addCardPurchaseParts", Add<TPCI.Rainier.Features.DeckEditor.AddCardPurchaseParts>(Button(root, "Exchange").gameObject, "Parts"));
        return ov;
    }

    // The card dex: series button and info above the set carousel (sv1, sv2), the view toggle and sort button below it,
    // the gallery of five cards in a three-column scroller with its sort overlay; the overlay manager holds the detail overlay.
    HUBCardDexScreenController DexScene(Action<string> sortBy)
    {
        var root = Root("CardDex");
        var dex = root.AddComponent<HUBCardDexScreenController>();
        var carousel = Add<CollectionSetCarousel>(root, "Carousel");
        // sv1 has 10 of 200 regular cards collected. sv2 has a total of 190 with no progress and
        // HasNewCards set, which together give "0 of 190 collected, new cards".
        Set(carousel, "_carouselObjectsData", new List<CollectionCarouselObjectsData> {
            new CollectionCarouselObjectsData { setId = "sv1", setProgress = new CardDexSetProgress { SetProgress = new() { [CardDexClassification.REGULAR] = new CardDexProgress { CardProgress = 10, CardTotal = 200 } } } },
            new CollectionCarouselObjectsData { setId = "sv2", setProgress = new CardDexSetProgress { HasNewCards = true, SetProgress = new() { [CardDexClassification.REGULAR] = new CardDexProgress { CardTotal = 190 } } } } });
        Set(dex, "_collectionSetCarousel", carousel);
        Set(dex, "_seriesTitle", Loc(root, "SeriesTitle", "Scarlet & Violet"));
        // The series and info buttons sit at y 100, above the view toggle and Sort button at y
        // -50.
        Set(dex, "_dexSeriesSelectBtn", At(Button(root, "SeriesBtn"), 0, 100));
        Set(dex, "_cardDexInfoBtn", At(Button(root, "InfoBtn"), 100, 100));
        var col = Add<HUBCollectionsScreenController>(root, "Collections");
        Set(dex, "collectionsScreenController", col);
        var master = At(Add<Toggle>(col.gameObject, "Master"), 0, -50);
        Text(master.gameObject, "Label", "Set view");
        Set(col, "classificationToggle", master);
        var gallery = Add<CardCollectionGalleryView>(col.gameObject, "Gallery");
        Set(col, "_cardCollectionGalleryView", gallery);
        var window = Add<CardDexScrollerController>(gallery.gameObject, "Window");
        // Three columns: Down and Up move the grid focus by three cards.
        Set(window, "numColumns", 3);
        Set(gallery, "contentWindow", window);
        // Builds fresh card rows into the database that the constructor installed.
        Set(gallery, "curCollection", Stacks());
        At(Button(col.gameObject, "SortBtn", "Sort"), 100, -50);
        gallery.SortingOverlay = Child(gallery.gameObject, "SortOverlay");
        // y is the name's length times -10, so Name (-40) sits above Number (-60). Each callback
        // keeps its own by value.
        foreach (var by in new[] { "Name", "Number" }) At(Button(gallery.SortingOverlay, by, by, () => sortBy(by)), 0, by.Length * -10);
        var blocker = Child(gallery.gameObject, "SortBlocker");
        Set(gallery, "sortUIBlocker", blocker);
        // The blocker and the sort overlay start hidden and appear only when sorting is opened.
        blocker.SetActive(false);
        gallery.SortingOverlay.SetActive(false);
        // Replaced here and restored in Dispose. Enter on a card opens the CardOverlay() stored on
        // it.
        OverlayManager.instance = Root("Overlays").AddComponent<OverlayManager>();
        OverlayManager.instance.cardDexPurchaseCardOverlay = CardOverlay();
        // These ids match the localization keys, giving the set "Base Set" in the opening line.
        HUBCardDexScreenController.LoadedSeriesId = "sv";
        HUBCardDexScreenController.LoadedSetId = "sv1";
        return dex;
    }
}
