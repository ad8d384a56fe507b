using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartupScreensTests : MainModTest
{
    [Fact] // LanguageSelectScreen: Initialize speaks the title (ReadTitleText) and the first language; arrows move; Enter picks and leaves.
    public void LanguageSelectReadsTitleWalksAndPicks()
    {
        var root = Root("LanguageSelect");
        var ls = root.AddComponent<LanguageSelect>();
        Text(root, "Title", "Choose a language").fontSize = 60;
        Text(root, "Hint", "You can change it later");
        var en = Button(root, "En", "English", () => ls.hasPlayerSelectedLanguage = true);
        var fr = Button(root, "Fr", "French");
        fr.transform.position = new Vector3(0, -50, 0);
        Set(ls, "skipDebugButton", Button(root, "Skip", "Skip"));
        ls.Initialize();
        Assert.Equal("speak: Choose a language | speak: English, 1 of 2", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: French, 2 of 2", SpokenText());
        Frame(KeyCode.UpArrow); Frame(KeyCode.Return); Frame();
        Assert.True(ls.hasPlayerSelectedLanguage);
        AssertLeft(KeyCode.DownArrow);
    }

    [Fact] // SimpleMessageScreen: both OpenNewMessage overloads speak title, body and the first button; Enter/Escape click; Close leaves.
    public void SimpleMessageOpensByBothOverloadsAndCloses()
    {
        var root = Root("SimpleMessage");
        var msg = root.AddComponent<SimpleMessage>();
        Set(msg, "messageTitleLoc", Loc(root, "Title", "Update"));
        Set(msg, "messageTextLoc", Loc(root, "Body", "A new version is ready"));
        int accepted = 0;
        Set(msg, "acceptButton", Button(root, "Accept", "OK", () => { accepted++; msg.Close(); }));
        var later = Button(root, "CloseX", "Later", () => msg.Close());
        later.transform.position = new Vector3(100, 0, 0);
        Set(msg, "closeButton", later);
        msg.OpenNewMessage("t", "m", "b", null, null, true);
        Assert.Equal("speak: Update. A new version is ready | queue: OK, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Later, 2 of 2", SpokenText());
        Frame(KeyCode.LeftArrow); Frame(KeyCode.Return);
        Assert.Equal(1, accepted);
        Assert.False(root.activeSelf);
        AssertLeft(KeyCode.RightArrow);
        msg.OpenNewMessage("t", "m", new object[] { 1 }, "b", null, null, true);
        Assert.Equal("speak: Update. A new version is ready | queue: OK, 1 of 2", SpokenText());
        Frame(KeyCode.Escape);
        Assert.Equal(1, accepted);
        AssertLeft(KeyCode.RightArrow);
    }

    // ---- helpers ----

    /// <summary>The screen has handed the router back: the keys it read do nothing more.</summary>
    private static void AssertLeft(params KeyCode[] keys)
    {
        Frame(); Spoken();
        Frame(keys);
        Assert.Empty(Spoken());
    }

    /// <summary>A LocText with the text shown by its TextMeshPro and held as its CurrentText.</summary>
    private static LocText Loc(GameObject parent, string name, string text)
    {
        var t = Text(parent, name, text);
        var loc = t.gameObject.AddComponent<LocText>();
        loc.CurrentText = text;
        return loc;
    }
}
