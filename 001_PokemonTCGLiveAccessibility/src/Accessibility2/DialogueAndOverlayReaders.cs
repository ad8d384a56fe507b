/*
 * Three screen-reader targets hook game UI with Harmony postfixes and hand themselves to a
 * ScreenManager through Push and Remove. Each class keeps a static Active pointer to its most
 * recently constructed instance, which the constructor sets. ApplyPatches builds the instance
 * before patching because the static postfixes return early while Active is null. DialogueReader
 * reads the current speaker line from private DialogueManager fields by reflection and advances
 * the dialogue on key presses. ErrorOverlayReader and FriendOptionsReader both postfix the
 * parameterless OverlayScreenGroup.Activate, keep only their own overlay type, and load that
 * overlay's buttons into a GridNavigator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TMPro;
using TPCI.Localization;
using TPCI.UI.PlaySubGroups;
using TPCI.UI.Screens;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Accessibility2;

internal sealed class DialogueReader : INamedTarget
{
    private static DialogueReader Active;

    /// <summary>
    /// Reflected field whose name comes from StringTable.Jn(). IsOpen counts any non-null value in
    /// it as an open dialogue.
    /// </summary>
    private static readonly FieldInfo OpenStateField = AccessTools.Field(typeof(DialogueManager), StringTable.Jn());

    private readonly ScreenManager manager;

    /// <summary>
    /// Last tutorial element announced by Reset, so each element is described once and not on every
    /// call. It is cleared whenever no usable element is focused.
    /// </summary>
    private Selectable lastFocused;

    /// <summary>
    /// Speak skips a line equal to this one, so repeated postfix calls for the same line stay
    /// silent. Exit and Close clear it so the line can be read again.
    /// </summary>
    private string lastSpokenText = string.Empty;

    private static DialogueManager Manager
    {
        get
        {
            return ManagerSingleton<DialogueManager>.instance;
        }
    }

    private static bool IsOpen
    {
        get
        {
            DialogueManager manager = DialogueReader.Manager;
            if (manager != null)
            {
                // If the field lookup failed, the ?. yields null, so the dialogue counts as
                // closed.
                return DialogueReader.OpenStateField?.GetValue(manager) != null;
            }

            return false;
        }
    }

    /// <summary>
    /// True only while the manager's Active target is this very instance.
    /// </summary>
    private bool IsActiveHandler
    {
        get
        {
            return this.manager.Active == this;
        }
    }

    public string Name
    {
        get
        {
            return StringTable.JI();
        }
    }

    public DialogueReader(ScreenManager manager)
    {
        this.manager = manager;
        DialogueReader.Active = this;
    }

    public static void ApplyPatches(Harmony harmony, ScreenManager manager)
    {
        // The constructor stores the instance in Active, and the postfixes below reach it through
        // that.
        new DialogueReader(manager);
        MethodInfo setSpeakerMethod = AccessTools.Method(typeof(DialogueManager), StringTable.Ji(), null, null);
        // If this lookup fails, an error is logged and neither postfix is applied. The second
        // patch is skipped without logging when its method is missing, and closing then rests on
        // Reset noticing that IsOpen is false.
        if (setSpeakerMethod == null)
        {
            FileLogger.LogError(StringTable.JJ());
            return;
        }

        harmony.Patch(setSpeakerMethod, null, new HarmonyMethod(AccessTools.Method(typeof(DialogueReader), StringTable.Jj(), null, null)), null, null);
        MethodInfo hideDialogueMethod = AccessTools.Method(typeof(DialogueManager), StringTable.JK(), null, null);
        if (hideDialogueMethod != null)
        {
            harmony.Patch(hideDialogueMethod, null, new HarmonyMethod(AccessTools.Method(typeof(DialogueReader), StringTable.Jk(), null, null)), null, null);
        }

        FileLogger.Log(StringTable.JL());
    }

    /// <summary>
    /// Ignored until an instance exists and a dialogue is open. If this reader is already the
    /// active target, the new line is spoken directly; otherwise the reader is pushed onto the
    /// manager.
    /// </summary>
    private static void SetSpeaker_Postfix()
    {
        if
        (DialogueReader.Active == null || !DialogueReader.IsOpen)
        {
            return;
        }

        if (DialogueReader.Active.IsActiveHandler)
        {
            DialogueReader.Active.Speak();
            return;
        }

        DialogueReader.Active.manager.Push(DialogueReader.Active);
    }

    private static void HideDialogue_Postfix()
    {
        // The ?. makes this a no-op when no reader was ever constructed.
        DialogueReader.Active?.Close();
    }

    /// <summary>
    /// Clears both dedupe fields before removal, so a later dialogue starts with nothing treated as
    /// already spoken or announced.
    /// </summary>
    private void Close()
    {
        this.lastSpokenText = string.Empty;
        this.lastFocused = null;
        this.manager.Remove(this);
    }

    public void Activate()
    {
        this.Speak();
    }

    public void Focus()
    {
        if (DialogueReader.IsOpen)
        {
            this.Speak();
        }
    }

    public void Enter()
    {
    }

    /// <summary>
    /// Clearing lastSpokenText first forces the current line to be repeated when control returns
    /// here, even if it was already spoken.
    /// </summary>
    public void Exit()
    {
        this.lastSpokenText = string.Empty;
        this.Speak();
    }

    public string GetDescription()
    {
        if (!DialogueReader.IsOpen)
        {
            return "No dialogue";
        }

        return "Dialogue. " + (DialogueReader.GetDialogueText() ?? string.Empty);
    }

    /// <summary>
    /// With no dialogue open, the reader removes itself. GetKeyDown is true only in the frame a key
    /// went down, so presses are caught only if this runs each frame. While the application is
    /// unfocused, nothing is announced or pressed.
    /// </summary>
    public void Reset()
    {
        if (!DialogueReader.IsOpen)
        {
            this.Close();
            return;
        }

        if (!Application.isFocused)
        {
            return;
        }

        // The tutorial's focused element is used only while FTUE runs and IsChoiceActive reports
        // false. Otherwise selectable is null, and the code falls through to advancing the
        // speaker.
        Selectable selectable = FtueState.FtueIsRunning && !DialogueReader.IsChoiceActive() ? FtueState.FocusedElement : null;
        if (DialogueReader.IsUsable(selectable))
        {
            if (selectable != this.lastFocused)
            {
                this.lastFocused = selectable;
                this.manager.Speech.A(GridNavigator.DescribeSelectable(selectable), false);
            }

            // Enter or Space selects the element, then invokes a Button's onClick directly. A
            // Toggle is only switched on, never off. This branch returns before the
            // speaker-advance keys below are checked.
            if
            (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                selectable.Select();
                Button btn = selectable as Button;
                if (btn != null)
                {
                    btn.onClick?.Invoke();
                    return;
                }

                Toggle toggle = selectable as Toggle;
                if (toggle != null && !toggle.isOn)
                {
                    toggle.isOn = true;
                }
            }

            return;
        }

        // With no usable element, any of these five keys calls NextSpeaker. Escape and Backspace
        // advance here but do nothing on the tutorial path above.
        this.lastFocused = null;
        if
        (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
        {
            DialogueReader.Manager?.NextSpeaker();
        }
    }

    /// <summary>
    /// Usable means non-null, active and enabled, interactable, and a Button or Toggle. For
    /// example, an interactable Slider returns false.
    /// </summary>
    private static bool IsUsable(Selectable selectable)
    {
        if (selectable != null && selectable.isActiveAndEnabled && selectable.IsInteractable())
        {
            if (!(selectable is Button))
            {
                return selectable is Toggle;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the field value only when it is a bool. A missing manager, a missing field or a
    /// non-bool value all count as a choice being active, which keeps Reset off the tutorial focus
    /// path.
    /// </summary>
    private static bool IsChoiceActive()
    {
        DialogueManager manager = DialogueReader.Manager;
        if (manager == null)
        {
            return true;
        }

        object value = typeof(DialogueManager).GetField("choicesObj", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(manager);
        if (value is bool choiceActive)
        {
            return choiceActive;
        }

        return true;
    }

    /// <summary>
    /// Lines that are null, whitespace-only or equal to the last spoken line are dropped before
    /// reaching Speech.A.
    /// </summary>
    private void Speak()
    {
        string line = DialogueReader.GetDialogueText();
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        if (line == this.lastSpokenText)
        {
            return;
        }

        this.lastSpokenText = line;
        this.manager.Speech.A(line, true);
    }

    /// <summary>
    /// Returns null when the manager, the field or a string value is missing. Speak treats that as
    /// nothing to say, and GetDescription as empty text.
    /// </summary>
    private static string GetDialogueText()
    {
        DialogueManager manager = DialogueReader.Manager;
        if (manager == null)
        {
            return null;
        }

        return typeof(DialogueManager).GetField("currentSpeakerText", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(manager) as string;
    }
}

internal sealed class ErrorOverlayReader : INamedTarget
{
    private static ErrorOverlayReader Active;

    private readonly ScreenManager manager;

    private readonly GridNavigator navigator;

    private ErrorOverlay overlay;

    /// <summary>
    /// Prevents pushing the same reader twice when the overlay is activated again while shown.
    /// Reset clears it once the overlay disappears.
    /// </summary>
    private bool isPushed;

    public string Name
    {
        get
        {
            return StringTable.JO();
        }
    }

    public ErrorOverlayReader(ScreenManager manager)
    {
        this.manager = manager;
        ErrorOverlayReader.Active = this;
        // Tab is turned off and the navigator's back action is wired to Dismiss.
        this.navigator = new GridNavigator(this.manager.Speech)
        {
            AllowTab = false
        };
        this.navigator.OnBack = new Action(this.Dismiss);
    }

    public static void ApplyPatches(Harmony harmony, ScreenManager manager)
    {
        new ErrorOverlayReader(manager);
        // FriendOptionsReader patches this same method, so both postfixes run on every overlay
        // activation and each filters by type.
        MethodInfo activateMethod = AccessTools.Method(typeof(OverlayScreenGroup), "Activate", Type.EmptyTypes, null);
        if (activateMethod == null)
        {
            FileLogger.LogError(StringTable.Jo());
            return;
        }

        harmony.Patch(activateMethod, null, new HarmonyMethod(AccessTools.Method(typeof(ErrorOverlayReader), StringTable.IA(), null, null)), null, null);
        FileLogger.Log(StringTable.JP());
    }

    /// <summary>
    /// Harmony passes the patched object through the __instance parameter name. The first
    /// activation pushes the reader; a later one only re-reads the overlay, because the reader is
    /// already pushed.
    /// </summary>
    private static void Activate_Postfix(OverlayScreenGroup __instance)
    {
        if (ErrorOverlayReader.Active == null || !(__instance is ErrorOverlay instance))
        {
            return;
        }

        ErrorOverlayReader.Active.overlay = instance;
        if (!ErrorOverlayReader.Active.isPushed)
        {
            ErrorOverlayReader.Active.isPushed = true;
            ErrorOverlayReader.Active.manager.Push(ErrorOverlayReader.Active);
        }
        else
        {
            ErrorOverlayReader.Active.Refresh(refreshAnnouncement: true);
        }
    }

    public void Activate()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    public void Focus()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    public void Enter()
    {
    }

    public void Exit()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    /// <summary>
    /// Reports the navigator's current index followed by the overlay's message text.
    /// </summary>
    public string GetDescription()
    {
        if (!(this.overlay == null))
        {
            return string.Format("Error overlay. Button {0}. {1}", this.navigator.Index, this.GetMessage());
        }

        return "Error overlay";
    }

    /// <summary>
    /// A destroyed overlay (Unity's == null) or one inactive in the hierarchy resets all three
    /// fields, so the next activation pushes again.
    /// </summary>
    public void Reset()
    {
        if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
        {
            this.isPushed = false;
            this.manager.Remove(this);
            this.overlay = null;
            return;
        }

        if (!Application.isFocused)
        {
            return;
        }

        this.navigator.ResetPosition();
    }

    /// <summary>
    /// Presses the first Button among the navigator items, which is the top-left one in screen
    /// order. The overlay is deactivated directly only when that button is missing, inactive or not
    /// interactable.
    /// </summary>
    private void Dismiss()
    {
        Button button = this.navigator.Items.OfType<Button>().FirstOrDefault();
        if (button != null && button.isActiveAndEnabled && button.IsInteractable())
        {
            button.onClick?.Invoke();
        }
        else
        {
            if (this.overlay != null)
            {
                ((HUBGroupController)this.overlay).Deactivate();
            }
        }
    }

    /// <summary>
    /// The button list is rebuilt on every call, so buttons that appear after activation are picked
    /// up. GetComponentsInChildren(false) together with isActiveAndEnabled leaves out hidden
    /// buttons.
    /// </summary>
    private void Refresh(bool refreshAnnouncement)
    {
        if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
        {
            return;
        }

        List<Selectable> buttons = (from button in this.overlay.GetComponentsInChildren<Button>(false)
            where button.isActiveAndEnabled
            orderby ErrorOverlayReader.GetScreenOrder(button.transform)
            select button).Cast<Selectable>().ToList();
        this.navigator.SetItems(buttons, null);
        this.navigator.AllowHorizontal = true;
        if (!refreshAnnouncement)
        {
            return;
        }

        string message = this.GetMessage();
        // Name is announced instead when neither message field yields text.
        this.manager.Speech.A(string.IsNullOrWhiteSpace(message) ? Name : message, true);
        if (buttons.Count > 0)
        {
            this.navigator.MoveHorizontal(true, false);
        }

        FileLogger.Log($"{message} ({buttons.Count})");
    }

    /// <summary>
    /// Each part tries a LocText field first, then a TMP_Text field under another name. For
    /// example, an error "A" and an action "B" give "A. B"; only one part gives no separator;
    /// neither gives "".
    /// </summary>
    private string GetMessage()
    {
        if (this.overlay == null)
        {
            return "";
        }

        List<string> parts = new List<string>(2);
        string error = ErrorOverlayReader.GetText(ErrorOverlayReader.GetField<LocText>(this.overlay, StringTable.JR())) ?? ErrorOverlayReader.GetText(ErrorOverlayReader.GetField<TMP_Text>(this.overlay, StringTable.Jr()));
        if (!string.IsNullOrWhiteSpace(error))
        {
            parts.Add(error);
        }

        string userAction = ErrorOverlayReader.GetText(ErrorOverlayReader.GetField<LocText>(this.overlay, StringTable.JS())) ?? ErrorOverlayReader.GetText(ErrorOverlayReader.GetField<TMP_Text>(this.overlay, StringTable.Js()));
        if (!string.IsNullOrWhiteSpace(userAction))
        {
            parts.Add(userAction);
        }

        return string.Join(". ", parts);
    }

    /// <summary>
    /// Returns null rather than blank text so the ?? in GetMessage falls through to the TMP_Text
    /// lookup.
    /// </summary>
    private static string GetText(LocText locText)
    {
        string text = locText != null ? locText.CurrentText : null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        return null;
    }

    private static string GetText(TMP_Text textComponent)
    {
        string text = textComponent != null ? textComponent.text : null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        return null;
    }

    /// <summary>
    /// Walks from the runtime type up through base types, because Type.GetField does not return
    /// private fields declared on base classes. The most-derived declaration wins. Returns null
    /// when the field is absent or its value is not a T.
    /// </summary>
    private static T GetField<T>(object target, string fieldName) where T : class
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(target) as T;
            }
        }

        return null;
    }

    /// <summary>
    /// Sort key for top-to-bottom rows, then left to right. For example, y=300, x=50 gives
    /// -2999950, and y=200, x=100 gives -1999900, so the higher button comes first. Rows 1 unit
    /// apart stay in order only while their x values differ by less than 10000.
    /// </summary>
    private static float GetScreenOrder(Transform transform)
    {
        Vector3 position = transform.position;
        return ((0f - position.y) * 10000f) + position.x;
    }
}

internal sealed class FriendOptionsReader : INamedTarget
{
    private static FriendOptionsReader Active;

    private readonly ScreenManager manager;

    private readonly GridNavigator navigator;

    private FriendOptionsOverlayScreenGroup overlay;

    /// <summary>
    /// Chosen in Refresh. The navigator labels it "Close", and Enter on it closes the overlay in
    /// Reset.
    /// </summary>
    private Selectable closeTarget;

    private bool isPushed;

    public string Name
    {
        get
        {
            return StringTable.aZ();
        }
    }

    public FriendOptionsReader(ScreenManager manager)
    {
        this.manager = manager;
        FriendOptionsReader.Active = this;
        this.navigator = new GridNavigator(this.manager.Speech)
        {
            AllowTab = false
        };
        this.navigator.OnBack = new Action(this.Close);
    }

    public static void ApplyPatches(Harmony harmony, ScreenManager manager)
    {
        new FriendOptionsReader(manager);
        MethodInfo activateMethod = AccessTools.Method(typeof(OverlayScreenGroup), "Activate", Type.EmptyTypes, null);
        if (activateMethod == null)
        {
            FileLogger.LogError(StringTable.JT());
            return;
        }

        harmony.Patch(activateMethod, null, new HarmonyMethod(AccessTools.Method(typeof(FriendOptionsReader), StringTable.IA(), null, null)), null, null);
        FileLogger.Log(StringTable.Jt());
    }

    private static void Activate_Postfix(OverlayScreenGroup __instance)
    {
        if (FriendOptionsReader.Active == null || !(__instance is FriendOptionsOverlayScreenGroup instance))
        {
            return;
        }

        FriendOptionsReader.Active.overlay = instance;
        if (!FriendOptionsReader.Active.isPushed)
        {
            FriendOptionsReader.Active.isPushed = true;
            FriendOptionsReader.Active.manager.Push(FriendOptionsReader.Active);
        }
        else
        {
            FriendOptionsReader.Active.Refresh(refreshAnnouncement: true);
        }
    }

    public void Activate()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    public void Focus()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    public void Enter()
    {
    }

    public void Exit()
    {
        this.Refresh(refreshAnnouncement: true);
    }

    public string GetDescription()
    {
        if (!(this.overlay == null))
        {
            return string.Format("Friend options. Button {0}. {1}", this.navigator.Index, this.GetHeader());
        }

        return "Friend options";
    }

    /// <summary>
    /// Removal mirrors ErrorOverlayReader.Reset. Only Return and KeypadEnter, not Space, trigger
    /// Close on closeTarget; in any other case the navigator position is reset.
    /// </summary>
    public void Reset()
    {
        if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
        {
            this.isPushed = false;
            this.manager.Remove(this);
            this.overlay = null;
            return;
        }

        if (!Application.isFocused)
        {
            return;
        }

        if (this.closeTarget != null && this.navigator.Current == this.closeTarget && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
        {
            this.Close();
        }
        else
        {
            this.navigator.ResetPosition();
        }
    }

    private void Close()
    {
        this.overlay?.Close();
    }

    /// <summary>
    /// The navigator gets at most three items, in this order: the closeButton field, the
    /// paneCloseButton field, then closeTarget. Other filtered buttons are used only to pick
    /// closeTarget.
    /// </summary>
    private void Refresh(bool refreshAnnouncement)
    {
        if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
        {
            return;
        }

        List<Selectable> items = new List<Selectable>();
        Button closeButton = FriendOptionsReader.GetField<Button>(this.overlay, "closeButton");
        Button paneCloseButton = FriendOptionsReader.GetField<Button>(this.overlay, "paneCloseButton");
        // Holds the buttons already listed, so the scan below skips them and LogButtons can tag
        // them.
        HashSet<Button> shown = new HashSet<Button>();
        if (closeButton != null && closeButton.isActiveAndEnabled)
        {
            items.Add(closeButton);
            shown.Add(closeButton);
        }

        if (paneCloseButton != null && paneCloseButton.isActiveAndEnabled)
        {
            items.Add(paneCloseButton);
            shown.Add(paneCloseButton);
        }

        // Excludes buttons already listed, buttons nested inside another button below the overlay
        // root, and buttons covering most of the screen.
        List<Button> buttons = (from candidate in this.overlay.GetComponentsInChildren<Button>(false)
            where candidate.isActiveAndEnabled && !shown.Contains(candidate)
            where !FriendOptionsReader.IsNested(candidate, this.overlay.transform)
            where !FriendOptionsReader.IsFullScreen(candidate)
            orderby FriendOptionsReader.GetScreenOrder(candidate.transform)
            select candidate).ToList();
        // Picks the first button whose object name contains "close" in any case, otherwise the
        // top-left-most remaining button. The result is null when nothing remains.
        this.closeTarget = (from candidate in buttons
            where candidate.gameObject.name.ToLowerInvariant().Contains("close")
            select candidate).FirstOrDefault() ?? buttons.FirstOrDefault();
        if (this.closeTarget != null)
        {
            items.Add(this.closeTarget);
        }

        this.navigator.SetItems(items, new GridNavigator.LabelResolver(this.GetLabel));
        this.navigator.AllowVertical = true;
        this.navigator.AllowHorizontal = true;
        if (!refreshAnnouncement)
        {
            return;
        }

        string header = this.GetHeader();
        this.manager.Speech.A(string.IsNullOrWhiteSpace(header) ? Name : header, true);
        if (items.Count > 0)
        {
            this.navigator.MoveHorizontal(true, false);
        }

        this.LogButtons(shown);
    }

    /// <summary>
    /// Only closeTarget is relabelled "Close"; the two close-button fields keep their described
    /// text.
    /// </summary>
    private string GetLabel(Selectable selectable)
    {
        if (selectable != this.closeTarget)
        {
            return GridNavigator.DescribeSelectable(selectable);
        }

        return "Close";
    }

    /// <summary>
    /// The header is trimmed, and missing or blank text falls back to Name.
    /// </summary>
    private string GetHeader()
    {
        TMP_Text header = FriendOptionsReader.GetField<TMP_Text>(this.overlay, "headerText");
        string headerText = (header != null) ? header.text : null;
        if (!string.IsNullOrWhiteSpace(headerText))
        {
            return headerText.Trim();
        }

        return Name;
    }

    /// <summary>
    /// Walks the parents up to, but not including, root, and any Button on the way means the button
    /// is nested. If the button is not below root, the walk continues to the top of the hierarchy.
    /// </summary>
    private static bool IsNested(Button button, Transform root)
    {
        Transform parent = button.transform.parent;
        while (parent != null && parent != root)
        {
            if (parent.GetComponent<Button>() != null)
            {
                return true;
            }

            parent = parent.parent;
        }

        return false;
    }

    /// <summary>
    /// Compares on-screen area with 60% of the screen. For example, on a 1920x1080 screen the limit
    /// is 1244160 pixels, so a 1600x900 button (1440000) counts as full-screen.
    /// </summary>
    private static bool IsFullScreen(Button button)
    {
        if (!(button.transform is RectTransform rectTransform))
        {
            return false;
        }

        Canvas canvas = button.GetComponentInParent<Canvas>();
        // For ScreenSpaceOverlay canvases, world positions are already screen pixels, so a null
        // camera is passed. Other render modes use the canvas's worldCamera.
        Camera camera = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        // GetWorldCorners fills the corners clockwise from bottom-left, so index 0 is bottom-left
        // and index 2 is top-right.
        Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        float width = Mathf.Abs(topRight.x - bottomLeft.x);
        float height = Mathf.Abs(topRight.y - bottomLeft.y);
        return width * height > 0.6f * Screen.width * Screen.height;
    }

    /// <summary>
    /// Diagnostic log of every active button, tagged by the first check that matches in this order:
    /// shown, nested ("hidden"), full-screen.
    /// </summary>
    private void LogButtons(HashSet<Button> shown)
    {
        if (this.overlay == null)
        {
            return;
        }

        IEnumerable<string> values = from button in this.overlay.GetComponentsInChildren<Button>(false)
            where button.isActiveAndEnabled
            select button.gameObject.name + (shown.Contains(button) ? " (shown)" : (FriendOptionsReader.IsNested(button, this.overlay.transform) ? " (hidden)" : (FriendOptionsReader.IsFullScreen(button) ? " (full-screen)" : "")));
        FileLogger.Log(StringTable.JX() + this.GetHeader() + StringTable.Jx() + string.Join(" | ", values) + StringTable.FD());
    }

    private static float GetScreenOrder(Transform transform)
    {
        Vector3 position = transform.position;
        return ((0f - position.y) * 10000f) + position.x;
    }

    private static T GetField<T>(object target, string fieldName) where T : class
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(target) as T;
            }
        }

        return null;
    }
}
