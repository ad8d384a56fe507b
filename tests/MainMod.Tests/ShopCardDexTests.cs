using System;
using System.Collections.Generic;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using SharedLogicUtils.source.DataTypes;
using Xunit;

public class ShopCardDexTests : MainModTest
{
    [Fact] // HUBShopScreen: products, the tab row switching pages, the redeem page with its scan result and rewards.
    public void ShopReadsTabsProductsAndRedeemPage()
    {
        int bought = 0;
        var (shop, redeem, list) = ShopScene(() => bought++);
        shop.OnActivate();
        Frame();
        Assert.Equal("speak: Shop, Featured | queue: Daily deals | queue: Booster Bundle, 500, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Elite Box, 1200, 2 of 2", SpokenText());
        Assert.Equal(1, bought);
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Frame();
        Assert.Equal("speak: Featured, selected, 1 of 2 | speak: Redeem, not selected, 2 of 2 | speak: Redeem, selected, 2 of 2", SpokenText());
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Tab);
        Assert.Equal("speak: Redeem a code | queue: Enter code, blank, edit field | speak: Redeem, 1 of 1", SpokenText());
        Set(redeem, "_codeStatusMessage", Loc(redeem.gameObject, "Status", "Code accepted"));
        redeem.PlayScanFXAnimations(3);
        Frame();
        var item = At(Child(list.gameObject, "Item").AddComponent<ScannedCardListViewItem>(), 0, -100);
        Set(item, "_rewardHeaderTextView", Loc(item.gameObject, "Header", "Pikachu deck"));
        At(Button(item.gameObject, "Delete"), 0, -100).onClick.AddPersistentListener(redeem, "OnClickDeleteIcon");
        At(Button(redeem.gameObject, "CollectAll", "Collect all"), 0, -150).onClick.AddPersistentListener(redeem, "OnClickCollectAllButton");
        list.count = 1;
        list.onListUpdated.Invoke();
        Assert.Equal("speak: Code accepted | speak: Reward added | queue: Rewards | queue: Pikachu deck, remove, 1 of 2", SpokenText());
        shop.OnDeactivate();
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // ShopProductOverlayScreen: header, contents, the purchase and odds buttons; Back closes the overlay.
    public void ProductOverlayReadsHeaderContentsAndButtons()
    {
        int odds = 0;
        var root = Root("ProductOverlay");
        root.SetActive(false);
        var ov = root.AddComponent<ShopProductOverlay>();
        ov.productHeader = Product(root, "Booster Bundle", "500", 0);
        ov.productItemHolder = Child(root, "Items").transform;
        var slot = Add<ProductItemSummarySlot>(ov.productItemHolder.gameObject, "Slot");
        Set(slot, "currentItem", new ItemData { itemType = ItemData.ItemType.Booster, amount = 1 });
        Set(slot, "numberOfItems", 6);
        ov.boosterButton = At(Button(root, "Odds", null, () => odds++), 100, 0).gameObject;
        ov.OnActivate();
        Frame();
        Assert.Equal("speak: Booster Bundle, 500 | queue: Contains booster pack times 6 | queue: Booster Bundle, 500, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.Return);
        Assert.Equal("speak: Booster pack odds, 2 of 2", SpokenText());
        Assert.Equal(1, odds);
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
        Product(root, "Deck Bundle", "800", 100);
        var first = Product(root, "Trainer Kit", "300", 0, () => bought++);
        ov.OnActivate();
        Frame();
        Frame(KeyCode.Return);
        Assert.Equal("speak: All bundles | queue: Trainer Kit, 300, 1 of 2", SpokenText());
        Assert.Equal(1, bought);
        UnityEngine.Object.Destroy(first.gameObject);
        Product(root, "Card Sleeves", "50", 200);
        Frame();
        Frame(KeyCode.RightArrow);
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Deck Bundle, 800, 1 of 2 | speak: Card Sleeves, 50, 2 of 2", SpokenText());
        Frame(KeyCode.Escape);
        Frame();
        Frame(KeyCode.LeftArrow);
        Assert.False(root.activeSelf);
        Assert.Empty(Spoken());
    }

    // ---- scene helpers ----

    static T At<T>(T c, float x, float y) where T : Component { c.transform.position = new Vector3(x, y); return c; }

    static LocText Loc(GameObject parent, string name, string text) { var l = Add<LocText>(parent, name); l.CurrentText = text; return l; }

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
        shop.builder = new ShopBuilder { pageDragManager = pdm };
        var featured = Child(pdm.gameObject, "Featured").AddComponent<ShopPageSubScreen>();
        var deals = Add<ShopProductCollection>(featured.gameObject, "Deals");
        Set(deals, "titleText", Loc(deals.gameObject, "Title", "Daily deals"));
        Product(deals.gameObject, "Booster Bundle", "500", 0, onBuy);
        Product(deals.gameObject, "Elite Box", "1200", 100, onBuy);
        var redeem = Child(pdm.gameObject, "Redeem").AddComponent<ShopPageCodeCardScreen>();
        var field = At(Add<TMP_InputField>(redeem.gameObject, "CodeField"), 0, 0);
        field.placeholder = Text(field.gameObject, "Placeholder", "Enter code");
        Set(redeem, "_scanResultInputField", field);
        At(Button(redeem.gameObject, "Submit", "Redeem"), 0, -50).onClick.AddPersistentListener(redeem, "OnClickSubmitButton");
        var list = Add<ScannedCardListView>(redeem.gameObject, "Scanned");
        Set(redeem, "_scannedCardListView", list);
        pdm.screens.AddRange(new[] { featured.gameObject, redeem.gameObject });
        redeem.gameObject.SetActive(false);
        var tabs = Add<ToggleGroup>(root, "Tabs");
        foreach (var (name, page) in new[] { ("Featured", 0), ("Redeem", 1) })
        {
            var t = At(Add<Toggle>(tabs.gameObject, name), page * 100, 100);
            Text(t.gameObject, "Label", name);
            t.gameObject.AddComponent<PageDragTab>().toggle = t;
            t.group = tabs;
            t.isOn = page == 0;
            t.onValueChanged.AddListener(on => { if (!on) return; pdm.currentPage = page; for (int i = 0; i < pdm.screens.Count; i++) pdm.screens[i].SetActive(i == page); });
        }
        return (shop, redeem, list);
    }
}
