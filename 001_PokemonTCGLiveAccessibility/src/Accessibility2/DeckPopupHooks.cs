/*
 * Adds spoken keyboard navigation to three deck-editor overlays: a deck name popup, a deck
 * statistics overlay and a deck validity overlay. Each class stores its most recently constructed
 * object in a static field, and its static handlers, which receive the game's object as
 * __instance, act on that object. A handler records the overlay and pushes the hook onto the
 * ScreenManager the first time; later calls rebuild it in place. Rebuild reads private fields by
 * reflection, collects the visible buttons (and, for the name popup, the text input) into
 * GridNavigator lists in top-to-bottom, left-to-right order, and speaks a title. Reset removes the
 * hook once the overlay is no longer shown and otherwise handles keys or calls the navigator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using TPCI.Rainier.Features.DeckEditor;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Accessibility2
{
    /// <summary>
    /// Speech target for the deck name popup with one navigator per group: the text input first,
    /// then the buttons. Tab moves between groups, Escape cancels, and Enter on the text field
    /// submits unless the field's own events already handle it.
    /// </summary>
    internal sealed class DeckNamePopupHook : INamedTarget
    {
        /// <summary>
        /// Set by the constructor, so the static handlers act on the latest hook; they do nothing
        /// while it is null.
        /// </summary>
        private static DeckNamePopupHook instance;

        private readonly ScreenManager manager;
        /// <summary>
        /// Refilled from scratch by Rebuild; ClearGroups calls Reset on each navigator before the
        /// list is emptied.
        /// </summary>
        private readonly List<GridNavigator> groups = new List<GridNavigator>();
        public string Name => StringTable.BW();
        /// <summary>
        /// Index into groups of the focused group; Rebuild sets it to 0 and Tab cycles it.
        /// </summary>
        private int groupIndex;
        /// <summary>
        /// Trimmed input text recorded when the popup is shown, compared on close to decide whether
        /// a new name is spoken.
        /// </summary>
        private string originalName = StringTable.R();
        private LandscapeEditDeckNamePopupGroup popup;
        private TMP_InputField inputField;
        /// <summary>
        /// True when the input field has persistent onEndEdit or onSubmit listeners, or when that
        /// check threw; Reset then leaves Enter to the field instead of calling Submit.
        /// </summary>
        private bool inputHandlesSubmit;
        /// <summary>
        /// Keeps the hook pushed once and removed once, even when the popup is shown several times.
        /// </summary>
        private bool isPushed;
        /// <summary>
        /// Set by Done_Prefix and cleared by Done_Finalizer, Show_Postfix and Deactivate_Postfix;
        /// Deactivate_Postfix reads it to tell a confirmed close from any other close.
        /// </summary>
        private bool doneRequested;

        public DeckNamePopupHook(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
        }

        /// <summary>
        /// Creates the hook, which registers itself as the static instance, then patches popup
        /// methods found by name. The first lookup tries a (string, UnityAction&lt;string&gt;)
        /// overload and falls back to any method with that name; if neither exists, nothing is
        /// patched and an error is logged. The other two patches are optional and only log a
        /// warning when their target is absent.
        /// </summary>
        public static void ApplyPatch(Harmony harmony, ScreenManager manager)
        {
            new DeckNamePopupHook(manager);
            MethodInfo methodInfo = AccessTools.Method(typeof(LandscapeEditDeckNamePopupGroup), StringTable.iM(), new Type[] { typeof(string), typeof(UnityAction<string>) }) ??
                AccessTools.Method(typeof(LandscapeEditDeckNamePopupGroup), StringTable.iM());
            if (methodInfo == null)
            {
                FileLogger.LogError(StringTable.im());
                return;
            }

            // Attached as a postfix, so the handler sees the popup after the original method has
            // run.
            harmony.Patch(methodInfo, null, new HarmonyMethod(
                AccessTools.Method(typeof(DeckNamePopupHook), StringTable.ie())));

            MethodInfo methodInfo2 = AccessTools.Method(typeof(LandscapeEditDeckNamePopupGroup), StringTable.iN());
            if (methodInfo2 != null)
            {
                harmony.Patch(methodInfo2, null, new HarmonyMethod(
                    AccessTools.Method(typeof(DeckNamePopupHook), StringTable.Dq())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.@in());
            }

            MethodInfo methodInfo3 = AccessTools.Method(typeof(LandscapeEditDeckNamePopupGroup), StringTable.iO());
            if (methodInfo3 != null)
            {
                // A Harmony finalizer runs after the original method even when it throws, so a
                // flag set by the prefix can be cleared again.
                harmony.Patch(methodInfo3,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(DeckNamePopupHook), StringTable.io())),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(DeckNamePopupHook), StringTable.iP())));
            }
            else
            {
                FileLogger.LogWarning(StringTable.ip());
            }

            FileLogger.Log(StringTable.iQ());
        }

        /// <summary>
        /// Points the hook at this popup, clears any stale done flag and records the starting name.
        /// On the first show the hook is pushed and the method returns without rebuilding; on later
        /// shows, while still pushed, it rebuilds and announces in place.
        /// </summary>
        private static void Show_Postfix(LandscapeEditDeckNamePopupGroup __instance)
        {
            if (instance == null)
                return;

            instance.popup = __instance;
            instance.doneRequested = false;
            TMP_InputField inputField = GetFieldValue<TMP_InputField>(__instance, StringTable.iq());
            // Null text becomes the empty value and whitespace is trimmed, so " Fire " here and
            // "Fire" on close count as the same name.
            instance.originalName = inputField != null ? (inputField.text ?? StringTable.R()).Trim() : StringTable.R();
            if (!instance.isPushed)
            {
                instance.isPushed = true;
                instance.manager.Push(instance);
                return;
            }

            instance.Rebuild(true);
        }

        /// <summary>
        /// Compares popup identity, so a call on another popup instance leaves the flag alone.
        /// </summary>
        private static void Done_Prefix(LandscapeEditDeckNamePopupGroup __instance)
        {
            if (instance != null && instance.popup == __instance)
            {
                instance.doneRequested = true;
            }
        }

        /// <summary>
        /// Clears the flag after the call, so it is true only while that call is running.
        /// </summary>
        private static void Done_Finalizer(LandscapeEditDeckNamePopupGroup __instance)
        {
            if (instance != null && instance.popup == __instance)
            {
                instance.doneRequested = false;
            }
        }

        /// <summary>
        /// Ignored for other popups and when the hook is not pushed. Reads the done flag and the
        /// trimmed text before clearing state, then removes the hook. A name is spoken only for a
        /// confirmed close with a non-empty name that differs from the recorded one: original
        /// "Fire" confirmed as "Water" speaks the prefix plus "Water", while an unchanged "Fire" or
        /// an empty name stays silent.
        /// </summary>
        private static void Deactivate_Postfix(LandscapeEditDeckNamePopupGroup __instance)
        {
            if (instance == null || instance.popup != __instance || !instance.isPushed)
                return;

            // Read first because the following lines reset the flag.
            bool done = instance.doneRequested;
            // Uses the input field found by the last Rebuild rather than reading the popup's field
            // again.
            string actualName = instance.inputField != null ? (instance.inputField.text ?? StringTable.R()).Trim() : StringTable.R();
            instance.doneRequested = false;
            instance.isPushed = false;
            instance.manager.Remove(instance);
            instance.popup = null;
            if (done && actualName.Length > 0 && actualName != instance.originalName)
            {
                instance.manager.Speech.A(StringTable.iR() + actualName, true);
            }
        }

        /// <summary>
        /// Activate, Focus and Exit rebuild and announce; Enter only drops the groups.
        /// </summary>
        public void Activate() => Rebuild(true);
        public void Focus() => Rebuild(true);
        public void Enter() => ClearGroups();
        public void Exit() => Rebuild(true);

        private void ClearGroups()
        {
            foreach (GridNavigator group in groups)
                group.Reset();
            groups.Clear();
        }

        /// <summary>
        /// Reports the group index, the item index in that group (-1 when no valid group exists)
        /// and the input text, or a fixed string when no popup is tracked.
        /// </summary>
        public string GetDescription()
        {
            if (popup == null)
                return StringTable.iS();
            return string.Format(StringTable.ir(), groupIndex, CurrentNav?.Index ?? -1, inputField?.text);
        }

        /// <summary>
        /// Null when groupIndex is out of range, for example while groups is empty.
        /// </summary>
        private GridNavigator CurrentNav => groupIndex >= 0 && groupIndex < groups.Count ? groups[groupIndex] : null;

        /// <summary>
        /// Reads key-down state, so it is meant to be called repeatedly while the hook is active.
        /// Order matters: a hidden popup removes the hook first; keys are ignored while the
        /// application lacks focus; Escape cancels even with no groups; Tab and Enter need at least
        /// one group.
        /// </summary>
        public void Reset()
        {
            if (!IsPopupVisible())
            {
                isPushed = false;
                manager.Remove(this);
                popup = null;
                return;
            }

            if (!Application.isFocused)
                return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
                return;
            }

            if (groups.Count == 0)
                return;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // With a single group Tab is consumed and does nothing.
                if (groups.Count > 1)
                {
                    bool reverse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Wraps both ways: with 2 groups at index 0, Shift+Tab gives (0 - 1 + 2) % 2 =
                    // 1, and Tab from 1 gives (1 + 1 + 2) % 2 = 0. Adding groups.Count keeps the
                    // left side of % non-negative.
                    groupIndex = (groupIndex + (reverse ? -1 : 1) + groups.Count) % groups.Count;
                    groups[groupIndex].MoveHorizontal(true, true);
                }
                return;
            }

            // Enter, main or keypad, triggers the popup's done action only when the field has no
            // persistent submit listeners and focus is on a text field item.
            if (!inputHandlesSubmit)
            {
                GridNavigator current = CurrentNav;
                if (current != null && current.CurrentIsTextField && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                {
                    Submit();
                    return;
                }
            }
            // Keys not handled above fall through to the current navigator.
            CurrentNav?.ResetPosition();
        }

        private void Cancel()
        {
            // No-op when no popup is tracked; Submit below behaves the same way.
            popup?.OnCancel();
        }

        private void Submit()
        {
            popup?.OnDone();
        }
        /// <summary>
        /// Clears groups and input state first, so a null popup leaves the hook empty. Builds up to
        /// two groups in order: the input field, only when it exists and is active, then the active
        /// top-level buttons in SortKey order with horizontal and vertical moves allowed. When
        /// announce is true, the title is spoken and the first group moves to its first item.
        /// </summary>
        private void Rebuild(bool announce)
        {
            ClearGroups();
            inputField = null;
            inputHandlesSubmit = false;
            if (popup == null)
                return;

            inputField = GetFieldValue<TMP_InputField>(popup, StringTable.iq());
            if (inputField != null && inputField.isActiveAndEnabled)
            {
                try
                {
                    // Counts only serialized listeners; GetPersistentEventCount does not include
                    // listeners added from script at runtime.
                    inputHandlesSubmit = HasPersistentListeners(inputField.onEndEdit) || HasPersistentListeners(inputField.onSubmit);
                }
                catch
                {
                    // On failure it assumes the field handles submit, so Reset does not call
                    // Submit itself.
                    inputHandlesSubmit = true;
                    FileLogger.LogWarning(StringTable.@is());
                }
                AddGroup(new List<Selectable> { inputField }, DescribeElement);
            }
            else
            {
                FileLogger.LogWarning(StringTable.iT() + (inputField == null ? StringTable.iU() : StringTable.it()) + StringTable.iu());
            }

            // GetComponentsInChildren(false) skips inactive objects, and buttons that have another
            // Button between them and the popup are left out.
            List<Selectable> buttons = popup.GetComponentsInChildren<Button>(false)
                .Where((Button x) => x.isActiveAndEnabled)
                .Where(IsTopLevelButton)
                .OrderBy(x => SortKey(x.transform))
                .Cast<Selectable>()
                .ToList();
            if (buttons.Count > 0)
            {
                GridNavigator buttonGroup = AddGroup(buttons, GridNavigator.DescribeSelectable);
                buttonGroup.AllowHorizontal = true;
                buttonGroup.AllowVertical = true;
            }

            // Logs the input field's object name, the submit flag and every active button, nested
            // ones included.
            FileLogger.Log(StringTable.iV() + (inputField != null ? inputField.gameObject.name : StringTable.K()) + StringTable.G() + string.Format(StringTable.iv(), inputHandlesSubmit, string.Join(StringTable.d(), DescribeButtons())));
            // With no groups, groupIndex keeps its old value, but CurrentNav still returns null
            // because the list is empty.
            if (groups.Count == 0)
                return;

            groupIndex = 0;
            if (!announce)
                return;

            manager.Speech.A(GetTitle(), true);
            groups[0].MoveHorizontal(true, false);
        }
        /// <summary>
        /// Tab is turned off inside each navigator because Reset uses Tab to switch groups; Back
        /// from any group cancels the popup.
        /// </summary>
        private GridNavigator AddGroup(List<Selectable> elements, GridNavigator.LabelResolver get)
        {
            GridNavigator navigator = new GridNavigator(manager.Speech)
            {
                AllowTab = false
            };
            navigator.SetItems(elements, get);
            navigator.OnBack = new Action(Cancel);
            groups.Add(navigator);
            return navigator;
        }
        /// <summary>
        /// Falls back to Name when no suitable visible text is found.
        /// </summary>
        private string GetTitle()
        {
            string activeTitle = FindTitleText();
            return string.IsNullOrWhiteSpace(activeTitle) ? Name : activeTitle;
        }

        /// <summary>
        /// Returns the first active TMP text, in top-to-bottom then left-to-right order, that
        /// contains a letter and is neither part of the input field nor inside a button, trimmed.
        /// </summary>
        private string FindTitleText()
        {
            if (popup == null)
                return null;

            foreach (TMP_Text text in popup.GetComponentsInChildren<TMP_Text>(false)
                .OrderBy(x => SortKey(x.transform)))
            {
                if (!ContainsLetter(text.text) || IsInputFieldText(text) || text.GetComponentInParent<Button>() != null)
                    continue;

                return text.text.Trim();
            }
            return null;
        }

        /// <summary>
        /// Matches the field's text and placeholder components and anything under the field's
        /// transform, so typed text and hints are not taken as the title.
        /// </summary>
        private bool IsInputFieldText(TMP_Text component)
        {
            if (inputField == null)
                return false;
            if (component == inputField.textComponent || component == inputField.placeholder)
                return true;

            return component.transform.IsChildOf(inputField.transform);
        }

        /// <summary>
        /// Other elements, and inputs whose placeholder contains a letter, use the default
        /// description. Otherwise the label is the popup title, the trimmed value or a fixed string
        /// when blank, and an extra marker when the field is not interactable.
        /// </summary>
        private string DescribeElement(Selectable selectable)
        {
            string defaultText = GridNavigator.DescribeSelectable(selectable);
            TMP_InputField field = selectable as TMP_InputField;
            if (field == null)
                return defaultText;

            TMP_Text placeholder = field.placeholder as TMP_Text;
            if (placeholder != null && ContainsLetter(placeholder.text))
                return defaultText;

            string value = string.IsNullOrWhiteSpace(field.text) ? StringTable.iW() : field.text.Trim();
            string state = field.interactable ? StringTable.R() : StringTable.DV();
            return GetTitle() + StringTable.d() + value + StringTable.iw() + state;
        }

        /// <summary>
        /// Walks parents up to, but not including, the popup's transform; any Button on the way
        /// makes the result false. With no popup the loop does not run and the result is true; a
        /// button outside the popup is checked up to the scene root.
        /// </summary>
        private bool IsTopLevelButton(Button button)
        {
            Transform parent = button.transform.parent;
            while (parent != null && popup != null && parent != popup.transform)
            {
                if (parent.GetComponent<Button>() != null)
                    return false;
                parent = parent.parent;
            }
            return true;
        }

        /// <summary>
        /// Used only for logging and, unlike the group list, includes nested buttons.
        /// </summary>
        private IEnumerable<string> DescribeButtons()
        {
            if (popup == null)
                return Array.Empty<string>();

            return popup.GetComponentsInChildren<Button>(false)
                .Where(x => x.isActiveAndEnabled)
                .Select(DescribeButton);
        }
        /// <summary>
        /// Active in the hierarchy is required; when an AnimatedSetActive is present, its
        /// currentlyVisible flag must also be true.
        /// </summary>
        private bool IsPopupVisible()
        {
            if (popup == null || !popup.gameObject.activeInHierarchy)
                return false;
            AnimatedSetActive component = popup.GetComponent<AnimatedSetActive>();
            return component == null || component.currentlyVisible;
        }

        private static bool HasPersistentListeners(UnityEventBase value) => value != null && value.GetPersistentEventCount() > 0;

        /// <summary>
        /// Uses char.IsLetter, so letters of any script count, while text such as "123" or "--"
        /// gives false.
        /// </summary>
        private static bool ContainsLetter(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (char character in value)
            {
                if (char.IsLetter(character))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Type.GetField with NonPublic does not return private fields declared on base classes, so
        /// the loop walks BaseType until a field with that name appears. Returns null when no class
        /// declares it or its value is not a T.
        /// </summary>
        private static T GetFieldValue<T>(object value, string name) where T : class
        {
            Type type = value.GetType();
            while (type != null)
            {
                FieldInfo fieldInfo = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fieldInfo != null)
                    return fieldInfo.GetValue(value) as T;
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Higher y gives a smaller key, so items sort top to bottom, then left to right: (x 5, y
        /// 100) gives -999995 and (x 0, y 50) gives -500000, so the first comes earlier. Rows stay
        /// apart while x differs by less than 10000 per unit of y.
        /// </summary>
        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }

        /// <summary>
        /// Log text: the object name, the persistent listener method names when there are any, and
        /// a marker for nested buttons.
        /// </summary>
        private string DescribeButton(Button button)
        {
            string text = SelectableLabelResolver.GetPersistentMethodNames(button);
            string state = IsTopLevelButton(button) ? StringTable.R() : StringTable.dv();
            if (!string.IsNullOrEmpty(text))
            {
                return button.gameObject.name + StringTable.iX() + text + state;
            }

            return button.gameObject.name + state;
        }
    }

    /// <summary>
    /// Speech target for the deck statistics overlay, using one navigator over its active buttons;
    /// Back deactivates the overlay, and Reset removes the hook once the overlay's object is
    /// inactive.
    /// </summary>
    internal sealed class DeckStatsHook : INamedTarget
    {
        private static DeckStatsHook instance;

        private readonly ScreenManager manager;
        private readonly GridNavigator navigator;
        private DeckStatsOverlayController overlay;
        private bool isPushed;
        public string Name => StringTable.ix();

        public DeckStatsHook(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
            navigator = new GridNavigator(this.manager.Speech)
            {
                AllowTab = false
            };
            navigator.OnBack = new Action(Close);
        }

        /// <summary>
        /// Patches a parameterless overlay method found by name; if it is missing, an error is
        /// logged and nothing is patched.
        /// </summary>
        public static void ApplyPatch(Harmony harmony, ScreenManager manager)
        {
            new DeckStatsHook(manager);
            MethodInfo methodInfo = AccessTools.Method(typeof(DeckStatsOverlayController), StringTable.dh(), Type.EmptyTypes);
            if (methodInfo == null)
            {
                FileLogger.LogError(StringTable.iY());
                return;
            }

            harmony.Patch(methodInfo, null, new HarmonyMethod(
                AccessTools.Method(typeof(DeckStatsHook), StringTable.IA())));
            FileLogger.Log(StringTable.iy());
        }

        /// <summary>
        /// The first call records the overlay and pushes the hook; later calls while pushed rebuild
        /// and announce.
        /// </summary>
        private static void Activate_Postfix(DeckStatsOverlayController __instance)
        {
            if (instance == null)
                return;

            instance.overlay = __instance;
            if (!instance.isPushed)
            {
                instance.isPushed = true;
                instance.manager.Push(instance);
                return;
            }

            instance.Rebuild(true);
        }

        public void Activate() => Rebuild(true);
        public void Focus() => Rebuild(true);
        public void Enter() { }
        public void Exit() => Rebuild(true);
        public string GetDescription()
        {
            if (overlay == null)
                return StringTable.iz();

            return string.Format(StringTable.iZ(), navigator.Index, BuildAnnouncement());
        }

        /// <summary>
        /// Checks only activeInHierarchy, without the animation flag the name popup uses; while the
        /// application is focused, each call goes on to the navigator.
        /// </summary>
        public void Reset()
        {
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
            {
                isPushed = false;
                manager.Remove(this);
                overlay = null;
                return;
            }

            if (!Application.isFocused)
                return;

            navigator.ResetPosition();
        }

        /// <summary>
        /// Back action; does nothing when no overlay is tracked, and the cast makes the call
        /// resolve to HUBGroupController's Deactivate.
        /// </summary>
        private void Close()
        {
            ((HUBGroupController)overlay)?.Deactivate();
        }

        /// <summary>
        /// Does nothing while the overlay is missing or inactive, so the navigator keeps its
        /// previous items. Otherwise it loads every active button in screen order without a custom
        /// label resolver, speaks the announcement, and moves to the first control only if one
        /// exists.
        /// </summary>
        private void Rebuild(bool announce)
        {
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
                return;

            List<Selectable> controls = overlay.GetComponentsInChildren<Button>(false)
                .Where(x => x.isActiveAndEnabled)
                .OrderBy(x => SortKey(x.transform))
                .Cast<Selectable>()
                .ToList();

            navigator.SetItems(controls, null);
            navigator.AllowHorizontal = true;

            if (!announce)
                return;

            manager.Speech.A(BuildAnnouncement(), true);
            if (controls.Count > 0)
                navigator.MoveHorizontal(true, false);
        }

        /// <summary>
        /// Reads three LocText fields by reflection and skips any that are missing or blank. With a
        /// title and content but no action text, the result is Name, a separator, then both parts
        /// joined; with none of the three it is just Name.
        /// </summary>
        private string BuildAnnouncement()
        {
            if (overlay == null)
                return Name;

            string title = GetText(GetFieldValue<LocText>(overlay, StringTable.JA()));
            string content = GetText(GetFieldValue<LocText>(overlay, StringTable.Ja()));
            string actionButton = GetText(GetFieldValue<LocText>(overlay, StringTable.JB()));

            List<string> parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(title))
                parts.Add(title + StringTable.Jb());

            if (!string.IsNullOrWhiteSpace(content))
                parts.Add(content + StringTable.JC());

            if (!string.IsNullOrWhiteSpace(actionButton))
                parts.Add(StringTable.Jc() + actionButton);

            return parts.Count == 0 ? Name : Name + StringTable.m() + string.Join(StringTable.d(), parts);
        }

        /// <summary>
        /// Turns blank text into null, so callers test a single case.
        /// </summary>
        private static string GetText(LocText text)
        {
            string value = text != null ? text.CurrentText : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static T GetFieldValue<T>(object value, string name) where T : class
        {
            Type type = value.GetType();
            while (type != null)
            {
                FieldInfo fieldInfo = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fieldInfo != null)
                    return fieldInfo.GetValue(value) as T;
                type = type.BaseType;
            }
            return null;
        }

        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }

    /// <summary>
    /// Speech target for the deck validity overlay with the same push, remove and Back behaviour as
    /// DeckStatsHook; its controls are two specific buttons when usable, otherwise every button
    /// with a distinct label.
    /// </summary>
    internal sealed class DeckValidityHook : INamedTarget
    {
        private static DeckValidityHook instance;

        private readonly ScreenManager manager;
        private readonly GridNavigator navigator;
        private DeckValidityOverlay overlay;
        private bool isPushed;
        public string Name => StringTable.JD();

        public DeckValidityHook(ScreenManager manager)
        {
            this.manager = manager;
            instance = this;
            navigator = new GridNavigator(this.manager.Speech)
            {
                AllowTab = false
            };
            navigator.OnBack = new Action(Close);
        }

        public static void ApplyPatch(Harmony harmony, ScreenManager manager)
        {
            new DeckValidityHook(manager);
            MethodInfo methodInfo = AccessTools.Method(typeof(DeckValidityOverlay), StringTable.dh(), Type.EmptyTypes);
            if (methodInfo == null)
            {
                FileLogger.LogError(StringTable.Jd());
                return;
            }

            harmony.Patch(methodInfo, null, new HarmonyMethod(
                AccessTools.Method(typeof(DeckValidityHook), StringTable.IA())));
            FileLogger.Log(StringTable.JE());
        }

        private static void Activate_Postfix(DeckValidityOverlay __instance)
        {
            if (instance == null)
                return;

            instance.overlay = __instance;
            if (!instance.isPushed)
            {
                instance.isPushed = true;
                instance.manager.Push(instance);
                return;
            }

            instance.Rebuild(true);
        }

        public void Activate() => Rebuild(true);
        public void Focus() => Rebuild(true);
        public void Enter() { }
        public void Exit() => Rebuild(true);
        public string GetDescription()
        {
            if (overlay == null)
                return StringTable.JF();

            return string.Format(StringTable.Je(), navigator.Index, BuildAnnouncement());
        }

        public void Reset()
        {
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
            {
                isPushed = false;
                manager.Remove(this);
                overlay = null;
                return;
            }

            if (!Application.isFocused)
                return;

            navigator.ResetPosition();
        }

        private void Close()
        {
            ((HUBGroupController)overlay)?.Deactivate();
        }

        private void Rebuild(bool announce)
        {
            if (overlay == null || !overlay.gameObject.activeInHierarchy)
                return;

            List<Selectable> controls = new List<Selectable>();
            // The title button is the Button that encloses a LocText field; the scroller comes
            // from a Button field; either can be null.
            Button titleButton = GetFieldValue<LocText>(overlay, StringTable.Jf())?.GetComponentInParent<Button>();
            Button scrollerButton = GetFieldValue<Button>(overlay, StringTable.JG());
            // AddIfUsable skips null, inactive, non-interactable and already added buttons, so if
            // both fields lead to one button it appears once.
            AddIfUsable(titleButton, ref controls);
            AddIfUsable(scrollerButton, ref controls);

            // Used only when neither specific button is usable: every active, interactable button
            // in screen order is added, keeping just the first with each GridNavigator.GetLabel
            // label.
            if (controls.Count == 0)
            {
                HashSet<string> keys = new HashSet<string>();
                foreach (Button button in overlay.GetComponentsInChildren<Button>(false)
                    .Where(x => x.isActiveAndEnabled && x.interactable)
                    .OrderBy(x => SortKey(x.transform)))
                {
                    if (keys.Add(GridNavigator.GetLabel(button)))
                        controls.Add(button);
                }
            }

            navigator.SetItems(controls, null);
            navigator.AllowHorizontal = true;
            if (!announce)
                return;

            string label = BuildAnnouncement();
            manager.Speech.A(string.IsNullOrWhiteSpace(label) ? Name : label, true);
            if (controls.Count > 0)
                navigator.MoveHorizontal(true, false);
        }

        /// <summary>
        /// Collects the text of one LocText field, then the text of every active TMP_Text under a
        /// container field in hierarchy order, trimmed and separated, skipping blank parts; with
        /// nothing collected it returns Name alone.
        /// </summary>
        private string BuildAnnouncement()
        {
            if (overlay == null)
                return Name;

            StringBuilder stringBuilder = new StringBuilder();
            AppendPart(stringBuilder, GetText(GetFieldValue<LocText>(overlay, StringTable.Jg())));

            Component container = GetFieldValue<Component>(overlay, StringTable.JH());
            if (container != null)
            {
                foreach (TMP_Text text in container.GetComponentsInChildren<TMP_Text>(false))
                    AppendPart(stringBuilder, text.text);
            }

            return stringBuilder.Length == 0 ? Name : string.Format(StringTable.Jh(), Name, stringBuilder);
        }

        /// <summary>
        /// Puts the separator only between parts: appending "a" then "b" yields a, separator, b,
        /// with none in front.
        /// </summary>
        private static void AppendPart(StringBuilder sb, string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return;

            if (sb.Length > 0)
                sb.Append(StringTable.m());

            sb.Append(s.Trim());
        }

        private static string GetText(LocText text)
        {
            string value = text != null ? text.CurrentText : null;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static T GetFieldValue<T>(object value, string name) where T : class
        {
            Type type = value.GetType();
            while (type != null)
            {
                FieldInfo fieldInfo = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fieldInfo != null)
                    return fieldInfo.GetValue(value) as T;
                type = type.BaseType;
            }
            return null;
        }

        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }

        /// <summary>
        /// The Contains check keeps the list free of duplicates.
        /// </summary>
        private static void AddIfUsable(Button button, ref List<Selectable> controls)
        {
            if (button == null || !button.isActiveAndEnabled || !button.interactable || controls.Contains(button))
                return;

            controls.Add(button);
        }
    }
}
