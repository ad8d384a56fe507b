/*
 * Tests drive the updater accessibility mod against a hand-built updater screen and check what it
 * speaks, logs and focuses. Scene's static constructor starts the mod, builds the screen, fills
 * private fields by reflection, and records the speech and selection from the frame in which the
 * mod wires the screen. Each test class calls Scene.Ready first so that this constructor has run.
 * Tests then change text, progress, visibility or keys, step frames, and compare TakeSpoken
 * output. Parallel runs are disabled because every test shares one static screen, one mod and the
 * harness's single read position in the speech log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using PokemonTCGLiveAccessibility;
using TMPro;
using TPCI.Updater;
using TPCI.Updater.Components;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static ModHarness;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The updater screen as the game's scene builds it (private fields filled as Unity's serializer does). Built once: the
/// mod wires the first UpdaterComponent it finds, once, so every test shares this one screen.
/// </summary>
static class Scene
{
    public static readonly Updater Updater;
    public static readonly TMP_Text Status, Progress;
    public static readonly Button Notes, Support, Retry, Play;
    public static readonly GameObject ErrorPopup;
    public static readonly ReleaseNotesView NotesView;
    /// <summary>
    /// Holds only what was spoken in the frame that wired the screen, because the log is drained
    /// just before that frame.
    /// </summary>
    public static readonly List<string> SpokenAtWire;
    public static readonly GameObject SelectedAtWire;
    /// <summary>
    /// These counters persist across tests, so a check compares against the value read before its
    /// own click.
    /// </summary>
    public static int SupportClicks, PlayClicks;

    static Scene()
    {
        // The first frame runs with no updater screen in the scene, so the wiring happens in the
        // later frame below.
        Start(typeof(UpdaterMod).Assembly);
        Frame();
        var root = new GameObject("UpdaterCanvas");
        Status = Text(root, "StatusText", "Checking for updates");
        var meter = Child(root, "Meter").AddComponent<UpdaterMeterController>();
        Progress = Text(meter.gameObject, "ProgressText", "");
        Set(meter, "progressLocText", Progress.transform);
        ErrorPopup = Child(root, "ErrorPopup");
        ErrorPopup.AddComponent<UpdaterErrorPopup>();
        Text(ErrorPopup, "Title", "Update failed");
        Text(ErrorPopup, "Body", "Check your connection and try again.");
        // The popup starts hidden so that U5 can show it by activating it.
        ErrorPopup.SetActive(false);
        NotesView = Child(root, "ReleaseNotes").AddComponent<ReleaseNotesView>();
        Notes = NewButton(NotesView.gameObject, "ReleaseNotesButton", "Release Notes");
        // Release Notes is wired to call ToggleReleasePanel on the view by method name.
        Notes.onClick.AddPersistentListener(NotesView, nameof(ReleaseNotesView.ToggleReleasePanel));
        var content = Child(NotesView.gameObject, "Content");
        Text(content, "Line1", "New cards");
        Text(content, "Line2", "Bug fixes");
        Set(NotesView, "releaseNotesButton", Notes);
        Set(NotesView, "contentTransform", content.transform);
        Set(NotesView, "versionText", Text(NotesView.gameObject, "Version", "Version 1.2.0"));
        Set(NotesView, "dateText", Text(NotesView.gameObject, "Date", "December 14"));
        Support = NewButton(root, "SupportButton", "Support");
        Support.onClick.AddListener(() => SupportClicks++);
        Retry = NewButton(root, "RetryButton", "Retry");
        Play = NewButton(root, "PlayButton", "Play");
        Play.onClick.AddListener(() => PlayClicks++);
        // Retry and Play start non-interactable and Play is also hidden; U7 depends on this to see
        // the list grow from 3 to 4 buttons.
        Retry.interactable = Play.interactable = false;
        Play.gameObject.SetActive(false); // shown once the update is done

        var comp = root.AddComponent<UpdaterComponent>();
        Set(comp, "statusLocText", Status.transform);
        Set(comp, "meterController", meter);
        Set(comp, "playButton", Play);
        Set(comp, "retryButton", Retry);
        Set(comp, "supportButton", Support);
        Set(comp, "errorPopup", ErrorPopup.GetComponent<UpdaterErrorPopup>());
        Set(comp, "releaseNotesView", NotesView);
        Updater = new Updater();
        // Discards the earlier lines, such as the loaded message, so U2 sees only the status line
        // spoken at wiring.
        TakeSpoken();
        Frame();
        SpokenAtWire = TakeSpoken();
        // The selection is captured right after wiring, where U2 expects the first button, Notes.
        SelectedAtWire = EventSystem.current.currentSelectedGameObject;
    }

    /// <summary>
    /// Empty on purpose: calling it forces the static constructor to run before a test uses the
    /// harness.
    /// </summary>
    public static void Ready() { }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    static TMP_Text Text(GameObject parent, string name, string text)
    {
        var t = Child(parent, name).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static Button NewButton(GameObject parent, string name, string label)
    {
        var b = Child(parent, name).AddComponent<Button>();
        Text(b.gameObject, "Label", label);
        return b;
    }

    public static void Set(object o, string field, object value) => Field(o, field).SetValue(o, value);
    public static object Get(object o, string field) => Field(o, field).GetValue(o);
    /// <summary>
    /// Only finds non-public instance fields declared on the object's runtime type; for a name that
    /// is missing there it returns null, and Set or Get then throws NullReferenceException.
    /// </summary>
    static FieldInfo Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
}

public class UpdaterModTests
{
    /// <summary>
    /// Each test starts from a settled frame with the speech log drained, so it compares only its
    /// own lines.
    /// </summary>
    public UpdaterModTests()
    {
        Scene.Ready();
        Frame();
        TakeSpoken();
    }

    /// <summary>
    /// Three Up-arrow frames move focus toward the top of the button list, and the speech they
    /// cause is thrown away.
    /// </summary>
    static void Top() { for (int i = 0; i < 3; i++) Frame(KeyCode.UpArrow); TakeSpoken(); }

    [Fact]
    public void U1_StartSaysLoaded() => Assert.Contains($"[prism] speak: {BuildInfo.Name} loaded", SpokenLog);

    [Fact]
    public void U2_WiresFieldsAndFocusesFirstButtonSilently()
    {
        Assert.Contains("Updater wired — status:True progress:True play:True retry:True support:True notes:True error:True", LogText);
        Assert.Same(Scene.Notes.gameObject, Scene.SelectedAtWire);
        Assert.Equal(new[] { "speak: Checking for updates" }, Scene.SpokenAtWire);
    }

    [Fact]
    public void U3_StatusSpokenOnChange_BlankAndRepeatSkipped()
    {
        // Two frames per value; the blank value and the repeat of "Downloading update" must
        // produce nothing.
        foreach (var s in new[] { "Downloading update", "  ", "Downloading update", "Installing" })
        {
            Scene.Status.text = s;
            Frame();
            Frame();
        }
        Assert.Equal(new[] { "speak: Downloading update", "speak: Installing" }, TakeSpoken());
    }

    [Fact]
    public void U4_EachNewQuarterSpoken_RepeatsAndCompletionNot()
    {
        // While the meter text is non-empty, a newly reached quarter is spoken as that text.
        Scene.Progress.text = "25% downloaded";
        foreach (var p in new[] { 0.1f, 0.3f, 0.45f })
        {
            Scene.Updater.Progress = p;
            Frame();
        }
        Scene.Progress.text = " ";
        // Traced: 0.6 gives "50%" because the text is blank; 0.3 and 0.55 fall in quarters already
        // spoken; 0.8 gives "75%"; 1 is completion and stays silent.
        foreach (var p in new[] { 0.6f, 0.3f, 0.55f, 0.8f, 1f })
        {
            Scene.Updater.Progress = p;
            Frame();
        }
        Assert.Equal(new[] { "queue: 25% downloaded", "queue: 50%", "queue: 75%" }, TakeSpoken());
    }

    [Fact]
    public void U5_ErrorPopupReadEachTimeItAppears()
    {
        for (int i = 0; i < 2; i++)
        {
            Scene.ErrorPopup.SetActive(true);
            Frame();
            Frame();
            // Hiding the popup between rounds makes its second appearance count as new, so it is
            // read again.
            Scene.ErrorPopup.SetActive(false);
            Frame();
        }
        var line = "speak: Update failed. Check your connection and try again.";
        Assert.Equal(new[] { line, line }, TakeSpoken());
    }

    [Fact]
    public void U6_ReleaseNotesReadWhenOpened_BackClosesThem()
    {
        Top();
        // Return on Notes opens the panel, and the next frame reads version, date and content
        // lines joined by ". ".
        Frame(KeyCode.Return);
        Frame();
        Assert.Equal(new[] { "speak: Version 1.2.0. December 14. New cards. Bug fixes" }, TakeSpoken());
        Frame(KeyCode.Escape);
        Assert.False((bool)Scene.Get(Scene.NotesView, "isReleasePanelOpen"));
        Frame();
        // A second Escape with the panel already closed leaves it closed and speaks nothing.
        Frame(KeyCode.Escape);
        Assert.False((bool)Scene.Get(Scene.NotesView, "isReleasePanelOpen"));
        Assert.Empty(TakeSpoken());
    }

    [Fact]
    public void U7_ButtonsWalkedAndClicked_PlayFocusedWhenUsable()
    {
        Top();
        // Play is hidden, so the list has 3 buttons; Tab reaches Retry, which is announced as
        // unavailable because it is not interactable, and Shift+Tab goes back.
        Frame(KeyCode.DownArrow);
        Frame(KeyCode.Tab);
        FrameHolding(KeyCode.LeftShift, KeyCode.Tab);
        Assert.Equal(new[] { "speak: Support, 2 of 3", "speak: Retry, unavailable, 3 of 3", "speak: Support, 2 of 3" }, TakeSpoken());
        int clicks = Scene.SupportClicks;
        Frame(KeyCode.Return);
        Assert.Equal(clicks + 1, Scene.SupportClicks);

        // Showing and enabling Play grows the list to 4; focus moves there and the announcement is
        // queued, not interrupting.
        Scene.Play.gameObject.SetActive(true);
        Scene.Play.interactable = true;
        Frame();
        Assert.Equal(new[] { "queue: Play, 4 of 4" }, TakeSpoken());
        Assert.Same(Scene.Play.gameObject, EventSystem.current.currentSelectedGameObject);
        Frame(KeyCode.Return);
        Assert.Equal(1, Scene.PlayClicks);
    }
}

public class WindowFixTests
{
    /// <summary>
    /// Win32 window-style indexes and flags used to read and force the game window's style.
    /// </summary>
    const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    const uint WS_POPUP = 0x80000000, WS_VISIBLE = 0x10000000, WS_OVERLAPPEDWINDOW = 0x00CF0000;
    const uint WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;

    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32")] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [Fact]
    public void W_GameWindowMadeOverlapped_AndReappliedAfterDrift()
    {
        Scene.Ready();
        IntPtr window = IntPtr.Zero;
        // Returning false stops enumeration after the first window, which is taken as the game
        // window.
        EnumWindows((h, _) => { window = h; return false; }, IntPtr.Zero);
        void AssertOverlapped()
        {
            // 31 frames give the mod's repeating window check time to run before the style is
            // read.
            Frames(31);
            Assert.Equal(WS_OVERLAPPEDWINDOW | WS_VISIBLE, (uint)GetWindowLong(window, GWL_STYLE));
            Assert.Equal(WS_EX_APPWINDOW, (uint)GetWindowLong(window, GWL_EXSTYLE));
        }
        AssertOverlapped();
        // The game switches back to a borderless tool window; the next check restores the style.
        SetWindowLong(window, GWL_STYLE, unchecked((int)(WS_POPUP | WS_VISIBLE)));
        SetWindowLong(window, GWL_EXSTYLE, (int)WS_EX_TOOLWINDOW);
        AssertOverlapped();
        Assert.Contains("WindowFix: style reset", LogText);
    }
}
