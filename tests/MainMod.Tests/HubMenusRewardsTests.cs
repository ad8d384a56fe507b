// The hub's overflow menu, settings, sub-overlays, reward overlays, league tower, learning lab and battle pass, shown as
// the game shows them and driven by keys through the started mod.
using System.Collections.Generic;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HubMenusRewardsTests : MainModTest
{
    [Fact] // HUBOverflowMenuScreen: the menu speaks its rows (close chrome left out), arrows move, Enter clicks, Escape dismisses.
    public void OverflowMenuSpeaksRowsClicksAndDismisses()
    {
        var menu = Menu(out var root);
        int clicks = 0;
        Button(root, "About", "About", () => clicks++);
        Button(root, "Settings", "Settings");
        menu.OnOverlayGroupActivate();
        Frame();
        Assert.Equal(new[] { "speak: Menu", "queue: About, 1 of 2" }, Spoken());
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Settings, 2 of 2" }, Spoken());
        Frame(KeyCode.UpArrow);
        Frame(KeyCode.Return);
        Assert.Equal(1, clicks);
        Frame(KeyCode.Escape);
        Frame();
        Assert.False(root.activeSelf);
        Spoken();
        Frame(KeyCode.DownArrow);
        Assert.Empty(Spoken());
    }

    private HUBOverflowMenuController Menu(out GameObject root)
    {
        root = Root("Overflow");
        root.SetActive(false);
        root.AddComponent<OverlayScreenGroup>();
        var menu = root.AddComponent<HUBOverflowMenuController>();
        Button(root, "Close");
        return menu;
    }
}
