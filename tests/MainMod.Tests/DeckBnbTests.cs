using System.Collections.Generic;
using SharedSDKUtils;
using TPCI.Rainier.Features.DeckManager;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DeckBnbTests : MainModTest
{
    [Fact] // HUBDeckSelectScreen: OnActivate speaks the screen and first deck; arrows, Tab, Enter; OnDeactivate hands back.
    public void DeckSelectWalksDecksAndOpensEditor()
    {
        var c = DeckSelect(out var alpha, out var beta, out var edit);
        c.OnActivate();
        Frame();
        Says("speak: Decks | queue: Alpha, invalid, 1 of 2");
        Frame(KeyCode.RightArrow);
        Says("speak: Beta, valid, 2 of 2");
        Assert.Same(beta, c.selectedEntry);
        Frame(KeyCode.Return);
        Assert.Same(beta.storedDeck, c.openedDeck);
        Frame(KeyCode.Tab);
        Says("speak: Deck options | queue: Edit deck, 1 of 1");
        c.OnDeactivate();
        Frame(KeyCode.RightArrow);
        Assert.Empty(Spoken());
    }

    private static void Says(string expected) { var s = SpokenText(); Assert.True(s == expected, s); }

    private HUBDeckSelectController DeckSelect(out DeckSelectEntry a, out DeckSelectEntry b, out Button edit)
    {
        var root = Root("DeckSelect");
        var c = root.AddComponent<HUBDeckSelectController>();
        var list = Add<DeckSelectList>(root, "List");
        a = Entry(list, "Alpha", false, 0);
        b = Entry(list, "Beta", true, 10);
        var panel = Add<DeckSelectPanel>(root, "Panel");
        edit = Button(panel.gameObject, "EditButton", "Edit deck");
        Set(c, "deckList", list);
        Set(c, "deckPanel", panel);
        return c;
    }

    private static DeckSelectEntry Entry(DeckSelectList list, string name, bool valid, float x)
    {
        var e = Add<DeckSelectEntry>(list.gameObject, name);
        e.storedDeck = new DeckInfo { deckName = name, isValid = valid };
        ((RectTransform)e.transform).SetWorldCorners(new Vector3(x, 0), new Vector3(x + 8, 10));
        list.ActiveDeckEntries.Add(e);
        return e;
    }
}
