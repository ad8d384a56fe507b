/*
 * Gives spoken, keyboard-driven access to three game screens: the learning-lab classroom list, the
 * startup loading text, and the matchmaking overlay. Each Install method finds a game method by
 * name through reflection and attaches a Harmony postfix. The postfixes store the game object they
 * receive in static state. The classroom list then raises LevelChanged, while the two speakers
 * push themselves onto or remove themselves from the ScreenManager. The two speakers keep one
 * static instance that their constructor sets. Install creates that instance, so a postfix that
 * fires before Install has run finds no instance and does nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using MelonLoader;
using TPCI.Localization;
using _Rainier.Features.LearningLab;
using UnityEngine;
using UnityEngine.UI;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;

namespace Accessibility2
{
    /// <summary>
    /// Moves through the items of the current classroom, one at a time. index picks the item.
    /// detailIndex picks what is spoken for it: -1 means the item summary, and 0 and above index
    /// the details list.
    /// </summary>
    internal sealed class ClassroomListNavigator : IGridNavigator
    {
        /// <summary>
        /// These are static because the Harmony postfix has no navigator instance. Every navigator
        /// reads the latest display, controller and classroom from here.
        /// </summary>
        private static LearningLabClassroomListDisplay display;
        private static LearningLabScreenController controller;
        private static ClassroomData current;

        public static LearningLabClassroomListDisplay Display
        {
            get { return display; }
            private set { display = value; }
        }

        public static LearningLabScreenController Controller
        {
            get { return controller; }
            private set { controller = value; }
        }

        public static ClassroomData Current
        {
            get { return current; }
            private set { current = value; }
        }

        /// <summary>
        /// Raised after each Setup postfix, once Display, Controller and Current already hold the
        /// new values.
        /// </summary>
        public static event Action LevelChanged;

        public static bool IsShowing
        {
            // True only while the display object is active in the hierarchy and a classroom has
            // been received.
            get { return Display != null && Display.gameObject.activeInHierarchy && Current != null; }
        }

        /// <summary>
        /// If the setup method is not found, an error is logged and the classroom list stays
        /// unpatched, so Current is never set.
        /// </summary>
        public static void Install(HarmonyLib.Harmony harmony)
        {
            MethodInfo setupMethod = HarmonyLib.AccessTools.Method(typeof(LearningLabClassroomListDisplay), StringTable.nZ(), null, null);
            if (setupMethod == null) { FileLogger.LogError(StringTable.nz()); return; }
            harmony.Patch(setupMethod, null, new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(ClassroomListNavigator), StringTable.Dp(), null, null)), null, null);
            FileLogger.Log(StringTable.OA());
        }

        /// <summary>
        /// Harmony binds __instance and classroomData by parameter name. The event delegate is
        /// copied to a local so that unsubscribing between the null check and the call cannot leave
        /// a null delegate to invoke.
        /// </summary>
        private static void Setup_Postfix(LearningLabClassroomListDisplay __instance, ClassroomData classroomData)
        {
            Display = __instance;
            Controller = GetFieldValue<LearningLabScreenController>(__instance, StringTable.Oa());
            Current = classroomData;
            Action action = LevelChanged;
            if (action != null) { action(); }
        }

        /// <summary>
        /// Resolved once, when the type is initialised. It may be null, which is why
        /// ActivateCurrent checks it before invoking.
        /// </summary>
        private static readonly MethodInfo runClassroomMethod = HarmonyLib.AccessTools.Method(typeof(LearningLabScreenController), StringTable.OF(), null, null);
        /// <summary>
        /// Shared empty list so Items never returns null. With no classroom, Count is 0.
        /// </summary>
        private static readonly System.Collections.Generic.List<ILearningLabData> emptyItems = new System.Collections.Generic.List<ILearningLabData>();
        private int index;
        private int detailIndex = -1;
        private readonly System.Collections.Generic.List<string> details = new System.Collections.Generic.List<string>();
        private readonly SpeechEngine speech;
        private readonly System.Action onClose;

        public ClassroomListNavigator(SpeechEngine speech, System.Action onClose)
        {
            this.speech = speech;
            this.onClose = onClose;
            this.index = 0;
        }

        private static System.Collections.Generic.List<ILearningLabData> Items
        {
            get
            {
                ClassroomData classroom = ClassroomListNavigator.current;
                // A missing classroom and a classroom with a null list both fall back to the
                // shared empty list.
                return ((classroom == null) ? null : classroom.LearningLabData) ?? ClassroomListNavigator.emptyItems;
            }
        }

        public int Index
        {
            get { return this.index; }
        }

        public int Count
        {
            get { return ClassroomListNavigator.Items.Count; }
        }

        public bool IsAtTopRow
        {
            get { return this.index <= 0; }
        }

        public bool IsAtBottomRow
        {
            // With an empty list, Count - 1 is -1, so index 0 counts as both the top row and the
            // bottom row.
            get { return this.index >= this.Count - 1; }
        }

        public int CurrentColumn
        {
            get { return 0; }
        }

        /// <summary>
        /// Takes no direction: it always returns to the first item and announces it with the
        /// classroom title.
        /// </summary>
        public void MoveHorizontal(bool announce = true, bool interrupt = true)
        {
            this.index = 0;
            this.detailIndex = -1;
            if (announce) { this.Announce(interrupt, true); }
        }

        /// <summary>
        /// Keeps the current index when it is in range. Otherwise it resets to the first item and
        /// announces with the title.
        /// </summary>
        public void MoveToRow(int row = -1, bool announce = true, bool interrupt = true)
        {
            if (this.index < 0 || this.index >= this.Count) { this.index = 0; }
            this.detailIndex = -1;
            if (announce) { this.Announce(interrupt, true); }
        }

        public void MoveToColumn(int column = -1, bool announce = true, bool interrupt = true)
        {
            // Clamps an out-of-range index to the last item. Example: Count 5 and index 7 give 4.
            // Count 0 gives Max(0, -1) = 0.
            if (this.index < 0 || this.index >= this.Count) { this.index = Mathf.Max(0, this.Count - 1); }
            this.detailIndex = -1;
            if (announce) { this.Announce(interrupt, true); }
        }

        /// <summary>
        /// Leaves detailIndex alone here, but Announce resets it anyway. Speaks the item without
        /// the title.
        /// </summary>
        public void MoveVertical(bool announce = true, bool interrupt = true)
        {
            if (this.index < 0 || this.index >= this.Count) { this.index = 0; }
            if (announce) { this.Announce(interrupt, false); }
        }

        public void ResetToTop()
        {
            this.index = 0;
            this.detailIndex = -1;
            this.Announce(true, true);
        }

        /// <summary>
        /// Polls the keys once per call, and only while the game window has focus. Each branch
        /// returns, so only the first key found is handled: Up/Down move, Left/Right cycle details,
        /// Enter activates, Backspace/Escape go back.
        /// </summary>
        public void ResetPosition()
        {
            if (!Application.isFocused) { return; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { this.MoveSelection(1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { this.MoveSelection(-1); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { this.CycleDetail(1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { this.CycleDetail(-1); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { this.ActivateCurrent(); return; }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape)) { this.GoBack(); return; }
        }

        /// <summary>
        /// Stops at the ends rather than wrapping. Example: index 0 with delta -1 gives -1, which
        /// is rejected, so nothing is spoken.
        /// </summary>
        private void MoveSelection(int delta)
        {
            int newIndex = this.index + delta;
            if (newIndex < 0 || newIndex >= this.Count) { return; }
            this.index = newIndex;
            this.detailIndex = -1;
            this.Announce(true, false);
        }

        /// <summary>
        /// A classroom entry is opened through the reflected method, with the classroom as its only
        /// argument. A lesson entry runs through RunLesson with its controller name, its key and
        /// its list position. Failures are logged as warnings so that key handling goes on. Nothing
        /// happens without a controller.
        /// </summary>
        private void ActivateCurrent()
        {
            System.Collections.Generic.List<ILearningLabData> items = ClassroomListNavigator.Items;
            if (this.index < 0 || this.index >= items.Count || ClassroomListNavigator.Controller == null) { return; }
            ILearningLabData item = items[this.index];
            ClassroomData classroomData = item as ClassroomData;
            if (classroomData != null)
            {
                try { if (runClassroomMethod != null) { runClassroomMethod.Invoke(ClassroomListNavigator.Controller, new object[] { classroomData }); } }
                catch (Exception ex) { FileLogger.LogWarning(StringTable.OB() + ex.Message); }
                return;
            }

            LessonData lessonData = item as LessonData;
            if (lessonData != null)
            {
                try { ClassroomListNavigator.Controller.RunLesson(lessonData.LessonControllerName, lessonData.LessonKey, this.index); }
                catch (Exception ex) { FileLogger.LogWarning(StringTable.Ob() + ex.Message); }
            }
        }

        private void GoBack()
        {
            // The back button is read from a private field of the display.
            Button button = ClassroomListNavigator.Display != null ? GetFieldValue<Button>(ClassroomListNavigator.Display, StringTable.OC()) : null;
            bool backAvailable = false;
            // Any exception while reading interactable is swallowed and treated as "no back
            // available".
            try { backAvailable = button != null && button.interactable; }
            catch { }

            // An interactable back button steps one level back inside the lab. Otherwise onClose
            // hands control back to the caller.
            if (backAvailable)
            {
                try { ClassroomListNavigator.Controller?.NavigationStepBack(); }
                catch (Exception ex) { FileLogger.LogWarning(StringTable.Oc() + ex.Message); }
                return;
            }

            this.onClose();
        }

        /// <summary>
        /// Clears the cached details so the next Left/Right rebuilds them for the item now
        /// selected.
        /// </summary>
        private void Announce(bool interrupt, bool withTitle)
        {
            System.Collections.Generic.List<ILearningLabData> items = ClassroomListNavigator.Items;
            this.details.Clear();
            this.detailIndex = -1;
            // An out-of-range index, such as on an empty list, speaks the fallback text, with the
            // title in front when asked for.
            if (this.index < 0 || this.index >= items.Count)
            {
                this.speech.Speak(withTitle ? GetTitle() + StringTable.gM() : StringTable.Cg(), interrupt);
                return;
            }

            // The title interrupts, and the item is queued without interrupting so both are heard.
            // Example: index 2 of 5 items is passed to the formatter as position 3 of 5.
            if (withTitle)
            {
                this.speech.Speak(GetTitle(), interrupt);
                this.speech.Speak(SpeechFormatter.FormatWithDescription(DescribeItem(items[this.index]), null, this.index + 1, items.Count), false);
                return;
            }

            this.speech.Speak(SpeechFormatter.FormatWithDescription(DescribeItem(items[this.index]), null, this.index + 1, items.Count), interrupt);
        }

        /// <summary>
        /// Details are built lazily on the first Left/Right for an item. Slot -1 is the summary.
        /// Right moves from -1 to 0, and Left from 0 goes back to the summary. Moves past either
        /// end are ignored.
        /// </summary>
        private void CycleDetail(int delta)
        {
            System.Collections.Generic.List<ILearningLabData> items = ClassroomListNavigator.Items;
            if (this.index < 0 || this.index >= items.Count) { return; }
            // BuildDetails adds at most one entry. So Right from the summary speaks the
            // description, and a second Right does nothing. With no description, the list stays
            // empty and is rebuilt on each press.
            if (this.details.Count == 0) { this.BuildDetails(items[this.index]); }
            int newDetail = this.detailIndex + delta;
            if (newDetail < -1) { return; }
            if (newDetail == -1) { this.detailIndex = -1; this.speech.Speak(DescribeItem(items[this.index]), true); return; }
            if (newDetail >= this.details.Count) { return; }
            this.detailIndex = newDetail;
            this.speech.Speak(this.details[this.detailIndex], true);
        }

        /// <summary>
        /// Only the localized description becomes a detail. A blank result adds nothing.
        /// </summary>
        private void BuildDetails(ILearningLabData item)
        {
            this.details.Clear();
            string description;
            ClassroomData classroomData = item as ClassroomData;
            if (classroomData == null)
            {
                LessonData lessonData = item as LessonData;
                description = ((lessonData == null) ? null : Localize(lessonData.DescriptionLocId));
            }
            else { description = Localize(classroomData.DescriptionLocId); }

            if (!string.IsNullOrWhiteSpace(description)) { this.details.Add(description); }
        }

        private static string GetTitle()
        {
            if (ClassroomListNavigator.Current == null) { return StringTable.OD(); }
            return Localize(ClassroomListNavigator.Current.NameLocId);
        }

        /// <summary>
        /// A classroom is described by its name, difficulty and completed/total lesson counts taken
        /// from all its nested classrooms. A lesson is described by its name plus a suffix for
        /// completed or not completed. Any other type gets a fallback string.
        /// </summary>
        private static string DescribeItem(ILearningLabData item)
        {
            ClassroomData classroomData = item as ClassroomData;
            if (classroomData != null)
            {
                var (completed, total) = CountLessons(classroomData);
                return string.Format(StringTable.Od(), Localize(classroomData.NameLocId), classroomData.Difficulty, completed, total);
            }

            LessonData lessonData = item as LessonData;
            if (lessonData != null)
            {
                return Localize(lessonData.NameLocId) + StringTable.d() + ((lessonData.LessonStatus == SharedLogicUtils.source.LearningLab.LessonStatus.Completed) ? StringTable.Oe() : StringTable.OE());
            }

            return StringTable.lW();
        }

        /// <summary>
        /// Example: a classroom holding two lessons, one completed, plus a nested classroom with
        /// one completed lesson, returns (2, 3).
        /// </summary>
        private static ValueTuple<int, int> CountLessons(ClassroomData classroom)
        {
            LessonTally tally;
            tally.Completed = 0;
            tally.Total = 0;
            ClassroomListNavigator.AccumulateLessons(classroom.LearningLabData, ref tally);
            return new ValueTuple<int, int>(tally.Completed, tally.Total);
        }

        /// <summary>
        /// Returns the localized text only when it is non-blank and does not contain the text from
        /// StringTable.a(). A missing manager, an exception or a rejected result all return the raw
        /// id.
        /// </summary>
        private static string Localize(string id)
        {
            if (string.IsNullOrEmpty(id)) { return StringTable.R(); }
            try
            {
                LocalizationManager manager = LocalizationManager.Instance;
                string localized = (manager == null) ? null : manager.GetString(id);
                if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains(StringTable.a())) { return localized; }
            }
            catch { }
            return id;
        }

        /// <summary>
        /// Recurses into nested classrooms. The tally is passed by ref so every level adds to the
        /// same counts; passed by value, each call would update only its own copy.
        /// </summary>
        private static void AccumulateLessons(System.Collections.Generic.List<ILearningLabData> data, ref LessonTally tally)
        {
            if (data == null) { return; }
            foreach (ILearningLabData item in data)
            {
                LessonData lessonData = item as LessonData;
                if (lessonData != null)
                {
                    tally.Total++;
                    if (lessonData.LessonStatus == SharedLogicUtils.source.LearningLab.LessonStatus.Completed)
                    {
                        tally.Completed++;
                    }
                    continue;
                }

                ClassroomData classroomData = item as ClassroomData;
                if (classroomData != null) { ClassroomListNavigator.AccumulateLessons(classroomData.LearningLabData, ref tally); }
            }
        }

        /// <summary>
        /// Walks the type and then its base types, so private fields declared on a base class are
        /// found too. The first match wins. A missing field, or a value that is not a T, gives
        /// null.
        /// </summary>
        private static T GetFieldValue<T>(object target, string fieldName) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) { return field.GetValue(target) as T; }
            }
            return default(T);
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LessonTally
        {
            public int Total;
            public int Completed;
        }
    }

    /// <summary>
    /// Speaks the changing startup loading text. It joins the screen stack once loading goes past
    /// step 0 or finishes, and it leaves the stack on the final update.
    /// </summary>
    internal sealed class StartupTextSpeaker : INamedTarget
    {
        private static StartupTextSpeaker instance;
        private readonly ScreenManager screens;
        private StartupScreenText startupText;
        /// <summary>
        /// Holds the last spoken text so repeated updates are not spoken twice. It is cleared on
        /// the final update, so the next loading sequence speaks again.
        /// </summary>
        private string lastText;
        private bool active;

        public string Name
        {
            get { return StringTable.Of(); }
        }

        public StartupTextSpeaker(ScreenManager screens)
        {
            this.screens = screens;
            // The most recently constructed speaker becomes the one the postfix uses.
            instance = this;
        }

        public static void Install(HarmonyLib.Harmony harmony, ScreenManager screens)
        {
            // The instance is created before the patch lookup, so it stays registered even when
            // the lookup fails.
            new StartupTextSpeaker(screens);
            MethodInfo target = HarmonyLib.AccessTools.Method(typeof(StartupScreenText), StringTable.OG(), null, null);
            if (target == null) { FileLogger.LogError(StringTable.Og()); return; }
            HarmonyMethod postfix = new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(StartupTextSpeaker), StringTable.OH(), null, null));
            harmony.Patch(target, null, postfix, null, null);
            FileLogger.Log(StringTable.Oh());
        }

        /// <summary>
        /// Harmony binds step and final by the parameter names of the patched method.
        /// </summary>
        private static void UpdateLoadString_Postfix(StartupScreenText __instance, int step, bool final)
        {
            if (instance == null) { return; }
            instance.startupText = __instance;
            instance.OnLoadStringUpdated(step, final);
        }

        private void OnLoadStringUpdated(int step, bool final)
        {
            if (this.startupText == null) { return; }
            string text = ReadText(this.startupText);
            // Updates at step 0 that are not final are ignored until activation. Example: step 0,
            // not final, does nothing. Step 1 pushes the speaker and speaks. Step 0 with final
            // true pushes, speaks and removes in the same call.
            if (!this.active && (step > 0 | final)) { this.active = true; this.screens.Push(this); }
            if (!this.active) { return; }
            // Empty text and unchanged text are skipped. New text is queued without interrupting.
            if (!string.IsNullOrEmpty(text) && text != this.lastText)
            {
                this.lastText = text;
                this.screens.Speech.Speak(text, false);
            }
            // The final update pops the speaker and resets it, so it can activate again later.
            if (final)
            {
                this.active = false;
                this.screens.Remove(this);
                this.lastText = null;
            }
        }

        public void Activate() { }
        public void Focus()
        {
            if (!string.IsNullOrEmpty(this.lastText)) { this.screens.Speech.Speak(this.lastText, false); }
        }
        public void Enter() { }
        public void Exit()
        {
            if (!string.IsNullOrEmpty(this.lastText)) { this.screens.Speech.Speak(this.lastText, false); }
        }
        /// <summary>
        /// A null lastText becomes empty when concatenated, leaving only the prefix.
        /// </summary>
        public string GetDescription()
        {
            return StringTable.OI() + this.lastText;
        }
        public void Reset() { }

        /// <summary>
        /// Reads a private TMP_Text field. A missing field or a null component gives
        /// StringTable.R(). The result is then passed through stripPattern and trimmed.
        /// </summary>
        private static string ReadText(StartupScreenText screenText)
        {
            string text = (typeof(StartupScreenText).GetField(StringTable.Oi(), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(screenText) as TMPro.TMP_Text)?.text ?? StringTable.R();
            return stripPattern.Replace(text, StringTable.R()).Trim();
        }

        /// <summary>
        /// Compiled once and shared by all ReadText calls.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex stripPattern = new System.Text.RegularExpressions.Regex(StringTable.OJ(), System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}

namespace Accessibility2
{
    /// <summary>
    /// Voices the matchmaking overlay. On activation it joins the screen stack and speaks the
    /// header and status. Its only navigable item is the cancel button, shown while that button is
    /// active. Back cancels matchmaking. It leaves the stack once the overlay is hidden.
    /// </summary>
    internal sealed class MatchmakingOverlaySpeaker : INamedTarget
    {
        private static MatchmakingOverlaySpeaker instance;
        private readonly ScreenManager screens;
        private readonly GridNavigator navigator;
        private MatchmakingOverlay overlay;
        private bool active;

        public string Name
        {
            get { return StringTable.Oj(); }
        }

        public MatchmakingOverlaySpeaker(ScreenManager screens)
        {
            this.screens = screens;
            instance = this;
            // Tab is disabled, and the navigator's back action is routed to HandleBack.
            this.navigator = new GridNavigator(this.screens.Speech) { AllowTab = false };
            this.navigator.OnBack = new System.Action(this.HandleBack);
        }

        public static void Install(HarmonyLib.Harmony harmony, ScreenManager screens)
        {
            new MatchmakingOverlaySpeaker(screens);
            // The parameter type list picks the overload that takes an OverlayManager. If it is
            // missing, the method returns early, so the match-created patch is not attached
            // either.
            MethodInfo activateMethod = HarmonyLib.AccessTools.Method(typeof(MatchmakingOverlay), StringTable.dh(), new Type[] { typeof(OverlayManager) }, null);
            if (activateMethod == null) { FileLogger.LogError(StringTable.OK()); return; }
            harmony.Patch(activateMethod, null, new HarmonyMethod(AccessTools.Method(typeof(MatchmakingOverlaySpeaker), StringTable.IA(), null, null)), null, null);
            MethodInfo matchCreatedMethod = AccessTools.Method(typeof(MatchmakingOverlay), StringTable.Ok(), null, null);
            // This patch is optional: if the method is absent, it is skipped without an error.
            if (matchCreatedMethod != null) { harmony.Patch(matchCreatedMethod, null, new HarmonyMethod(AccessTools.Method(typeof(MatchmakingOverlaySpeaker), StringTable.OL(), null, null)), null, null); }
            FileLogger.Log(StringTable.Ol());
        }

        /// <summary>
        /// Speaks only for the overlay being tracked, and only while it is visible. The
        /// announcement interrupts current speech.
        /// </summary>
        private static void MatchCreated_Postfix(MatchmakingOverlay __instance)
        {
            if (instance == null || instance.overlay != __instance) { return; }
            if (!((Component)__instance).gameObject.activeInHierarchy) { return; }
            instance.screens.Speech.Speak(StringTable.OM(), true);
            FileLogger.Log(StringTable.Om());
        }

        private static void Activate_Postfix(MatchmakingOverlay __instance)
        {
            if (instance == null) { return; }
            instance.overlay = __instance;
            // The first activation only pushes the speaker. A later activation while already
            // active refreshes and announces directly.
            if (!instance.active) { instance.active = true; instance.screens.Push(instance); return; }
            instance.Refresh(true);
        }

        public void Activate() { this.Refresh(true); }
        public void Focus() { this.Refresh(true); }
        public void Enter() { }
        public void Exit() { this.Refresh(true); }
        public string GetDescription()
        {
            if (this.overlay == null) { return StringTable.On(); }
            // Combines the number of navigable items with the current message.
            return string.Format(StringTable.ON(), this.navigator.Count, this.GetMessage());
        }

        /// <summary>
        /// Called repeatedly while the speaker is on the stack. When the overlay is gone or hidden,
        /// the speaker removes itself and forgets the overlay, so the next Activate postfix pushes
        /// it again. Otherwise, while focused, key handling is left to the navigator.
        /// </summary>
        public void Reset()
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy)
            {
                this.active = false;
                this.screens.Remove(this);
                this.overlay = null;
                return;
            }
            if (!Application.isFocused) { return; }
            this.navigator.ResetPosition();
        }

        /// <summary>
        /// Cancels only when the cancel button exists and is active in the hierarchy. Otherwise
        /// Back is ignored and the overlay stays.
        /// </summary>
        private void HandleBack()
        {
            if (this.overlay != null)
            {
                Button button = this.GetCancelButton();
                if (UnityEngine.Object.ReferenceEquals(button, null) || !button.gameObject.activeInHierarchy) { return; }
                this.overlay.CancelMatchmaking();
            }
        }

        /// <summary>
        /// Rebuilds the item list on every call, so it holds either nothing or the cancel button,
        /// whichever fits the button's current state.
        /// </summary>
        private void Refresh(bool announce)
        {
            if (this.overlay == null || !this.overlay.gameObject.activeInHierarchy) { return; }
            System.Collections.Generic.List<Selectable> items = new System.Collections.Generic.List<Selectable>();
            Button button = this.GetCancelButton();
            if (!UnityEngine.Object.ReferenceEquals(button, null) && button.isActiveAndEnabled) { items.Add(button); }
            this.navigator.SetItems(items, null);
            if (!announce) { return; }
            string message = this.GetMessage();
            // A blank message is replaced by fallback text. Focus then moves to the button without
            // interrupting, so the button is spoken after the message.
            this.screens.Speech.Speak(string.IsNullOrWhiteSpace(message) ? StringTable.OO() : message, true);
            if (items.Count > 0) { this.navigator.MoveHorizontal(true, false); }
            FileLogger.Log(string.Format(StringTable.Oo(), message, items.Count));
        }

        /// <summary>
        /// Joins the header and the status with the separator and leaves out blanks. With neither
        /// present, it returns an empty string.
        /// </summary>
        private string GetMessage()
        {
            if (this.overlay == null) { return StringTable.R(); }
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>(2);
            string header = ReadLocText(GetFieldValue<LocText>(this.overlay, StringTable.OP()));
            if (!string.IsNullOrWhiteSpace(header)) { parts.Add(header); }
            string status = ReadLocText(GetFieldValue<LocText>(this.overlay, StringTable.Op()));
            if (!string.IsNullOrWhiteSpace(status)) { parts.Add(status); }
            return string.Join(StringTable.m(), parts);
        }

        private Button GetCancelButton()
        {
            // The cancel button is held as a GameObject field. The result is null when the field
            // or the Button component is missing.
            GameObject buttonObject = GetFieldValue<GameObject>(this.overlay, StringTable.OQ());
            if (!(buttonObject != null)) { return null; }
            return buttonObject.GetComponent<Button>();
        }

        /// <summary>
        /// Turns blank text into null so that callers need only one check.
        /// </summary>
        private static string ReadLocText(LocText locText)
        {
            string text = locText != null ? locText.CurrentText : null;
            if (!string.IsNullOrWhiteSpace(text)) { return text; }
            return null;
        }

        /// <summary>
        /// Searches base types as well, so inherited private fields are found. The first match is
        /// returned; a field that is missing or not a T gives null.
        /// </summary>
        private static T GetFieldValue<T>(object target, string fieldName) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) { return field.GetValue(target) as T; }
            }
            return default(T);
        }
    }
}
