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

    [Fact] // HUBOverflowSubOverlayScreen: About, Terms and Privacy open over the menu with title and body; Back or the game
    // closing them hands the menu back.
    public void SubOverlaysSpeakTitleBodyAndHandBackTheMenu()
    {
        var menu = Menu(out var root);
        Button(root, "About", "About", menu.OnClickAbout);
        var mgr = Root("Overlays").AddComponent<OverlayManager>();
        Set(menu, "overlayManager", mgr);
        var groups = new List<OverlayScreenGroup>();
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
        Spoken();
        Frame(KeyCode.Return);
        Assert.Equal(new[] { "speak: About. _aboutController text", "queue: Open page, 1 of 1" }, Spoken());
        Frame(KeyCode.Escape);
        Assert.False(groups[0].gameObject.activeSelf);
        Assert.Equal(new[] { "queue: About, 1 of 1" }, Spoken());
        menu.OnClickTOS();
        Frame();
        Assert.Equal("speak: Terms of Use. _tosController text | queue: Open page, 1 of 1", SpokenText());
        mgr.CloseOverlay(groups[1]);
        Frame();
        Assert.Equal(new[] { "queue: About, 1 of 1" }, Spoken());
        menu.OnClickPrivacyPolicy();
        Frame(KeyCode.Backspace);
        Assert.Equal("speak: Privacy Notice. _privacyController text | queue: Open page, 1 of 1 | queue: About, 1 of 1", SpokenText());
        menu.OnOverlayGroupDeactivate();
    }

    [Fact] // HUBSettingsScreen: the tabbed settings open on the Game panel's Sound section; Right moves a slider, Down the
    // next one, Tab the next section; Escape closes the overlay.
    public void SettingsSpeakSectionMoveSlidersAndClose()
    {
        Loc("overflow_settings", "Settings"); Loc("settings_sound", "Sound"); Loc("settings_music", "Music");
        Loc("settings_sfx", "Effects"); Loc("global_back", "Back"); Loc("tab_game", "Game");
        var menu = Menu(out _);
        var mgr = Root("Overlays").AddComponent<OverlayManager>();
        var root = Root("SettingsOverlay");
        root.SetActive(false);
        Set(menu, "_newSettingsController", root.AddComponent<OverlayScreenGroup>());
        Button(root, "BackButton", "Back");
        var tabbed = Add<HUBTabbedSettingsController>(root, "Tabs");
        var tab = Add<PageDragTab>(tabbed.gameObject, "GameTab");
        tab.toggle = tab.gameObject.AddComponent<Toggle>();
        tab.toggle.isOn = true;
        var label = Add<LocText>(tab.gameObject, "Label");
        label.resourceId = "tab_game";
        Set(tab, "locTextObj", label);
        var panel = Add<HUBOverflowSettingsController>(root, "GamePanel");
        Set(tabbed, "_currentSettingsType", HUBTabbedSettingsController.SettingsType.Game);
        Set(tabbed, "_options", new Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab> { [HUBTabbedSettingsController.SettingsType.Game] = tab });
        Set(tabbed, "_panels", new Dictionary<HUBTabbedSettingsController.SettingsType, GameObject> { [HUBTabbedSettingsController.SettingsType.Game] = panel.gameObject });
        Set(panel, "_musicSlider", Slider(panel.gameObject, "Music", 0.5f, 100));
        Set(panel, "_sfxSlider", Slider(panel.gameObject, "Sfx", 1f, 50));
        menu.OnClickSettings(mgr);
        Frame();
        Assert.Equal(new[] { "speak: Settings", "queue: Sound", "queue: Music, 50 percent, 1 of 2" }, Spoken());
        Frame(KeyCode.RightArrow);
        Assert.Equal(new[] { "speak: Music, 60 percent, 1 of 2" }, Spoken());
        Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { "speak: Effects, 100 percent, 2 of 2" }, Spoken());
        Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Back, 1 of 1" }, Spoken());
        Frame(KeyCode.Tab);
        Assert.Equal(new[] { "speak: Game, selected, 1 of 1" }, Spoken());
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        Frame(KeyCode.Tab);
        Assert.Empty(Spoken());
    }

    public override void Dispose() { base.Dispose(); System.IO.File.WriteAllText("/tmp/hub2log.txt", ModHarness.LogText); }

    private static Slider Slider(GameObject parent, string name, float value, float y)
    {
        var s = Add<Slider>(parent, name);
        s.value = value;
        s.transform.localPosition = new Vector3(0, y, 0);
        return s;
    }

    private static void Loc(string id, string text) => (LocalizationManager.Instance ??= new LocalizationManager()).strings[id] = text;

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
