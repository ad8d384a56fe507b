/*
 * A MelonLoader mod that voices the game's updater screen and lets the keyboard move among its
 * buttons. UpdaterMod builds one SpeechEngine, a WindowFix and an UpdaterScreen at initialization,
 * ticks the last two every frame, and shuts speech down on quit. UpdaterScreen does nothing until
 * an UpdaterComponent exists. It then reads that component's private fields once by reflection and
 * caches the text and button references. On each later frame it compares the status, progress,
 * error popup, release-notes panel and button states with the previous frame, and speaks or moves
 * focus only when something changes.
 */
using System.Collections.Generic;
using MelonLoader;
using PokemonTCGLiveAccessibility;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Updater;
using TPCI.Updater.Components;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(UpdaterMod), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author)]
[assembly: MelonGame("The Pokémon Company International", "Pokémon TCG Live")]

namespace PokemonTCGLiveAccessibility;

/// <summary>
/// Accessibility mod for the TCG Live launcher-style updater (the game's first screen).
/// Discovers the UpdaterComponent at runtime, speaks its localized status/progress text through the
/// shared SpeechEngine, and exposes its buttons via arrow-key navigation.
/// </summary>
public class UpdaterMod : MelonMod
{
    /// <summary>
    /// Set only in OnInitializeMelon. The null-conditional calls in OnUpdate and OnApplicationQuit
    /// do nothing before that.
    /// </summary>
    private SpeechEngine? _speech;
    private WindowFix? _windowFix;
    private UpdaterScreen? _screen;

    public override void OnInitializeMelon()
    {
        Log.Init(LoggerInstance);
        Log.Info("PokemonTCGLiveUpdaterAccessibility v0.1.0 starting");
        _speech = new SpeechEngine();
        // The engine is started before UpdaterScreen is built, because the screen and its
        // KeyboardNavigator share this instance.
        _speech.Start();
        _windowFix = new WindowFix();
        _screen = new UpdaterScreen(_speech);
    }

    public override void OnUpdate()
    {
        _windowFix?.Tick();
        _screen?.Tick();
    }

    public override void OnApplicationQuit() => _speech?.Shutdown();
}

/// <summary>
/// Drives the TCG Live updater UI: initial focus, focus-change and status speech, the download
/// progress milestones (per 25%; the localized screen text is the primary source), the error popup
/// and the release-notes panel.
/// </summary>
internal sealed class UpdaterScreen
{
    /// <summary>
    /// Private instance fields. GetField and GetValue search each base type in turn, because a
    /// lookup on the derived type does not return private fields declared on a base class.
    /// </summary>
    private const System.Reflection.BindingFlags PrivInst =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    private readonly SpeechEngine _speech;
    private readonly KeyboardNavigator _nav;

    /// <summary>
    /// Starts empty, so the first non-blank status is always spoken.
    /// </summary>
    private string _lastStatus = "";
    private UpdaterComponent? _comp;
    private bool _wired;
    private TMP_Text? _statusText;
    private TMP_Text? _progressText;
    private Button? _play;
    private Button? _retry;
    private Button? _support;
    private Button? _releaseNotesButton;
    private Component? _releaseNotesView;
    private Transform? _notesContent;
    private TMP_Text? _notesVersion;
    private TMP_Text? _notesDate;
    private GameObject? _errorPopupGo;

    /// <summary>
    /// Highest progress quarter seen so far. It only grows: it is raised with Mathf.Max or set to a
    /// larger value, and is never reset.
    /// </summary>
    private int _lastProgressMilestone;
    /// <summary>
    /// Values from the previous frame. Each Poll method acts only on a false-to-true change, so a
    /// popup, panel or button is handled once per appearance.
    /// </summary>
    private bool _errorWasActive;
    private bool _playWasUsable;
    private bool _retryWasUsable;
    private bool _notesWereOpen;

    public UpdaterScreen(SpeechEngine speech)
    {
        _speech = speech;
        _nav = new KeyboardNavigator(speech);
    }

    public void Tick()
    {
        // The component may not exist yet. The scene is searched every frame until it is found,
        // and the reference is then kept.
        if (_comp == null)
        {
            _comp = UnityEngine.Object.FindAnyObjectByType<UpdaterComponent>();
            if (_comp == null) return;
        }
        // _wired is set at the start of Wire, so Wire runs once. A field that is missing or null
        // at that moment stays null from then on.
        if (!_wired) Wire();

        PollStatus();
        PollProgress();
        PollError();
        PollNotes();
        PollButtonReadiness();
        _nav.Tick();
    }

    private void Wire()
    {
        _wired = true;
        // Names must match the component's private fields exactly. A field that is not found
        // leaves its feature quietly inactive.
        var statusLoc = GetField<Component?>(_comp!, "statusLocText");
        _statusText = statusLoc != null ? statusLoc.GetComponent<TMP_Text>() : null;

        var meter = GetField<Component?>(_comp!, "meterController");
        if (meter != null)
        {
            var loc = GetField<Component?>(meter, "progressLocText");
            _progressText = loc != null ? loc.GetComponent<TMP_Text>() : null;
        }

        _play = GetField<Button?>(_comp!, "playButton");
        _retry = GetField<Button?>(_comp!, "retryButton");
        _support = GetField<Button?>(_comp!, "supportButton");
        var popup = GetField<Component?>(_comp!, "errorPopup");
        _errorPopupGo = popup != null ? popup.gameObject : null;
        _releaseNotesView = GetField<Component?>(_comp!, "releaseNotesView");
        if (_releaseNotesView != null)
        {
            _releaseNotesButton = GetField<Button?>(_releaseNotesView, "releaseNotesButton");
            _notesContent = GetField<Transform?>(_releaseNotesView, "contentTransform");
            _notesVersion = GetField<TMP_Text?>(_releaseNotesView, "versionText");
            _notesDate = GetField<TMP_Text?>(_releaseNotesView, "dateText");
        }

        // Only buttons active right now are added. The list is rebuilt when Play or Retry becomes
        // usable, so FocusButton can reach it.
        RebuildNav();
        // Focus is placed without speaking, so the first speech is the status line from
        // PollStatus.
        _nav.FocusFirst(announce: false, interruptPrior: true);
        Log.Info($"Updater wired — status:{_statusText != null} progress:{_progressText != null} " +
                 $"play:{_play != null} retry:{_retry != null} support:{_support != null} " +
                 $"notes:{_releaseNotesButton != null} error:{_errorPopupGo != null}");
    }

    private void RebuildNav()
    {
        // The order of the Add calls sets the vertical list order: notes, support, retry, play.
        // Inactive buttons are skipped, so indices shift.
        var items = new List<Selectable>();
        void Add(Button? b)
        {
            if (b != null && b.gameObject.activeInHierarchy) items.Add(b);
        }
        Add(_releaseNotesButton);
        Add(_support);
        Add(_retry);
        Add(_play);
        _nav.SetItems(items);
        _nav.ForceFlatVertical();
        _nav.AllowTab = true;
        // Back closes the release notes by invoking the same button that toggles them. It does
        // this only when the last poll saw the panel open.
        _nav.OnBack = () =>
        {
            if (_notesWereOpen && _releaseNotesButton != null)
                _releaseNotesButton.onClick?.Invoke();
        };
    }

    private void PollStatus()
    {
        string? text = _statusText != null ? _statusText.text : null;
        // Blank or unchanged text is ignored, so each new status is spoken once and interrupts
        // anything in progress.
        if (string.IsNullOrWhiteSpace(text) || text == _lastStatus) return;
        _lastStatus = text;
        _speech.Say(text, interrupt: true);
    }

    private void PollProgress()
    {
        var upd = Updater.Instance;
        if (upd == null) return;
        // Progress maps to quarters. For example, 0.6 × 4 = 2.4 floors to 2. The clamp keeps
        // values outside 0..1 inside 0..4.
        int m = Mathf.Clamp(Mathf.FloorToInt(upd.Progress * 4f), 0, 4);
        // If the last milestone was 2, a new m of 2 says nothing. An m of 4 is stored but not
        // spoken, so a later 3 is also ignored.
        if (m <= _lastProgressMilestone || m >= 4) // completion is announced by the status poll
        {
            _lastProgressMilestone = Mathf.Max(_lastProgressMilestone, m);
            return;
        }
        _lastProgressMilestone = m;
        // The game's own localized readout is the primary source;
        // computing percent from progress floats only as the fallback.
        string say = _progressText != null && !string.IsNullOrWhiteSpace(_progressText.text)
            ? _progressText.text.Trim()
            : (m * 25) + "%";
        _speech.Say(say, interrupt: false); // queued — never outruns a status line
    }

    private void PollError()
    {
        // Unity's null check also treats a destroyed popup object as absent.
        bool active = _errorPopupGo != null && _errorPopupGo.activeInHierarchy;
        if (active && !_errorWasActive)
        {
            // Joins every active TMP text under the popup with ". ".
            string? text = ReadAllText(_errorPopupGo!);
            if (!string.IsNullOrWhiteSpace(text))
                _speech.Say(text!, interrupt: true);
        }
        _errorWasActive = active;
    }

    /// <summary>Speaks the release notes once when the panel opens, scraped from the panel's own
    /// TMP fields (version, date and the content children).</summary>
    private void PollNotes()
    {
        if (_releaseNotesView == null) return;
        // If the field is missing, GetValue returns false, so the panel is never treated as open.
        bool open = GetValue<bool>(_releaseNotesView, "isReleasePanelOpen");
        if (open && !_notesWereOpen)
        {
            string? text = ReadNotes();
            if (!string.IsNullOrWhiteSpace(text))
                _speech.Say(text!, interrupt: true);
        }
        _notesWereOpen = open;
    }

    /// <summary>When Play (or Retry) transitions to usable, moves focus onto it.</summary>
    private void PollButtonReadiness()
    {
        // Usable means active, enabled and interactable. The list is rebuilt because Wire may have
        // left the button out while it was inactive.
        bool play = _play != null && _play.isActiveAndEnabled && _play.interactable;
        if (play && !_playWasUsable)
        {
            RebuildNav();
            FocusButton(_play!);
        }
        _playWasUsable = play;

        // If Play and Retry both become usable in the same frame, this check runs second, so focus
        // ends on Retry.
        bool retry = _retry != null && _retry.isActiveAndEnabled && _retry.interactable;
        if (retry && !_retryWasUsable)
        {
            RebuildNav();
            FocusButton(_retry!);
        }
        _retryWasUsable = retry;
    }

    private void FocusButton(Selectable s)
    {
        // Items are matched by reference. If the button is not in the list, focus stays where it
        // was.
        var items = _nav.Items;
        for (int i = 0; i < items.Count; i++)
            if (ReferenceEquals(items[i], s)) { _nav.FocusIndex(i, announce: true, interrupt: false); return; }
    }

    private string? ReadNotes()
    {
        var sb = new System.Text.StringBuilder();
        Append(sb, _notesVersion?.text);
        Append(sb, _notesDate?.text);
        if (_notesContent != null) Append(sb, ReadAllText(_notesContent.gameObject));
        // Returns null when every part is blank, so PollNotes says nothing.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    private static void Append(System.Text.StringBuilder sb, string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return;
        // Pieces are separated by ". ". For example, "1.2" and "Notes" become "1.2. Notes".
        if (sb.Length > 0) sb.Append(". ");
        sb.Append(s!.Trim());
    }

    private static string? ReadAllText(GameObject go)
    {
        var sb = new System.Text.StringBuilder();
        // Passing false leaves out inactive children, so hidden text is not read.
        foreach (var t in go.GetComponentsInChildren<TMP_Text>(false)) Append(sb, t.text);
        return sb.Length > 0 ? sb.ToString() : null;
    }

    /// <summary>
    /// Checks the runtime type, then each base type. Returns null if no such field exists or its
    /// value is not a T.
    /// </summary>
    private static T? GetField<T>(object obj, string name) where T : class
    {
        for (var t = obj.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, PrivInst);
            if (f != null) return f.GetValue(obj) as T;
        }
        return null;
    }

    /// <summary>
    /// Used for value types. Returns the default (false for bool) when the field is absent.
    /// </summary>
    private static T GetValue<T>(object obj, string name)
    {
        for (var t = obj.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, PrivInst);
            if (f != null) return (T)f.GetValue(obj);
        }
        return default!;
    }
}
