/*
 * Voices the Learning Lab list and lets the keyboard drive it. The static postfix is the only code
 * that sets Display, Controller and Current, so Install must run before IsShowing can be true or
 * any item can be activated. Instance members read the level through Items, which means every
 * instance sees the same list. Tick polls keys once per frame and hands each press to Move,
 * ReadLine, Activate or Back. AnnounceItem clears the per-item line cache each time it speaks, so
 * description reading always restarts from the item's name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.LearningLab;
using UnityEngine;
using UnityEngine.UI;
using _Rainier.Features.LearningLab;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Learning Lab selection screen: level 1 (classrooms) and level 2 (lessons). This is a
    // flat list over the level currently shown. Up and Down select, Enter runs the item,
    // and Backspace or Escape goes one level up.
    //
    // A Harmony postfix on LearningLabClassroomListDisplay.SetupDisplay records the display,
    // its controller and the level shown, then raises LevelChanged.
    internal sealed class LearningLabSection : PokemonTCGLiveAccessibility.Navigation.INavSection
    {
        /// <summary>
        /// Resolved once when the class loads; if the method can't be found this is null, and
        /// Activate's ?.Invoke then does nothing for level rows.
        /// </summary>
        private static readonly MethodInfo ClassroomBtnAction =
            AccessTools.Method(typeof(LearningLabScreenController), "ClassroomButtonAction");
        /// <summary>
        /// Shared fallback returned by Items when no level is set, so Count reads 0 instead of
        /// throwing; this class never adds to it.
        /// </summary>
        private static readonly List<ILearningLabData> EmptyList = new List<ILearningLabData>();

        private readonly SpeechEngine _speech;
        private readonly Action _escapeToParent;
        private int _index;
        /// <summary>
        /// -1 means the item's name is the spoken position; 0 and up index into _lines.
        /// </summary>
        private int _lineIndex = -1;
        /// <summary>
        /// Filled lazily by ReadLine for the focused item only, and emptied by AnnounceItem and
        /// BuildLines.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public static LearningLabClassroomListDisplay Display { get; private set; }
        public static LearningLabScreenController Controller { get; private set; }
        public static ClassroomData Current { get; private set; }
        public static event Action LevelChanged;
        /// <summary>
        /// True only when all three hold: a display was recorded, its GameObject is active in the
        /// hierarchy, and a level's data is set.
        /// </summary>
        public static bool IsShowing
        {
            get
            {
                return Display != null && Display.gameObject.activeInHierarchy && Current != null;
            }
        }

        public static void Install(Harmony harmony)
        {
            // If the method isn't found, nothing is patched and the statics stay null, so
            // IsShowing stays false.
            var m = AccessTools.Method(typeof(LearningLabClassroomListDisplay), "SetupDisplay");
            if (m == null) { Log.Error("LearningLabSection: SetupDisplay not found"); return; }
            harmony.Patch(m,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(LearningLabSection), "Setup_Postfix")));
            Log.Info("LearningLabSection installed");
        }

        /// <summary>
        /// Harmony binds __instance to the patched display and classroomData to the parameter of
        /// the same name.
        /// </summary>
        private static void Setup_Postfix(LearningLabClassroomListDisplay __instance, ClassroomData classroomData)
        {
            Display = __instance;
            // A missing field leaves Controller null, and Activate then returns without doing
            // anything.
            Controller = ReadField<LearningLabScreenController>(__instance, "learningLabScreenController");
            Current = classroomData;
            // Raised only after all three statics are set, so handlers read the new level.
            if (LevelChanged != null) LevelChanged.Invoke();
        }

        public LearningLabSection(SpeechEngine speech, Action escapeToParent)
        {
            _speech = speech;
            _escapeToParent = escapeToParent;
            _index = 0;
        }

        private static List<ILearningLabData> Items
        {
            // Covers both a null Current and a null list inside it.
            get { return Current?.LearningLabData ?? EmptyList; }
        }

        public int Index { get { return _index; } }
        public int Count { get { return Items.Count; } }
        public bool IsAtTopRow { get { return _index <= 0; } }
        /// <summary>
        /// On an empty list Count - 1 is -1, so index 0 counts as both the top row and the bottom
        /// row.
        /// </summary>
        public bool IsAtBottomRow { get { return _index >= Count - 1; } }
        public int CurrentColumn { get { return 0; } }

        public void FocusFirst(bool announce = true, bool interruptPrior = true)
        {
            _index = 0;
            _lineIndex = -1;
            if (announce) AnnounceItem(interruptPrior, true);
        }
        public void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            // Unlike FocusFirst, an in-range index is kept; only an out-of-range one falls back to
            // 0.
            if (_index < 0 || _index >= Count) _index = 0;
            _lineIndex = -1;
            if (announce) AnnounceItem(interruptPrior, true);
        }
        public void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            // Out of range goes to the last item, and to 0 when the list is empty.
            if (_index < 0 || _index >= Count) _index = Mathf.Max(0, Count - 1);
            _lineIndex = -1;
            if (announce) AnnounceItem(interruptPrior, true);
        }
        public void RefocusCurrent(bool announce = true, bool interrupt = true)
        {
            // _lineIndex is only reset here through AnnounceItem; with announce false the line
            // position is left as it was.
            if (_index < 0 || _index >= Count) _index = 0;
            if (announce) AnnounceItem(interrupt, false);
        }

        public void OnLevelChanged()
        {
            _index = 0;
            _lineIndex = -1;
            AnnounceItem(true, true);
        }

        public void Tick()
        {
            // Keys are ignored while the game window has no focus.
            if (!Application.isFocused) return;
            if (Input.GetKeyDown(KeyCode.DownArrow)) { Move(1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { Move(-1); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { ReadLine(1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { ReadLine(-1); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Activate(); return; }
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape)) { Back(); return; }
        }

        private void Move(int dir)
        {
            int next = _index + dir;
            // No wrap-around: with 3 items and _index 2, Down gives 3, which is not below 3, so
            // nothing changes and nothing is spoken.
            if (next < 0 || next >= Count) return;
            _index = next;
            _lineIndex = -1;
            AnnounceItem(true, false);
        }

        // A level row drills in through the game's "ClassroomButtonAction"; a lesson row
        // runs its lesson through the controller. We call the game's own actions rather
        // than faking a click.
        private void Activate()
        {
            List<ILearningLabData> items = Items;
            // Without a controller neither a drill-in nor a lesson can run.
            if (_index < 0 || _index >= items.Count || Controller == null) return;
            ILearningLabData data = items[_index];
            ClassroomData classroom = data as ClassroomData;
            if (classroom != null)
            {
                // The classroom is passed as the only argument to the reflected method, and any
                // exception it raises is logged.
                try { ClassroomBtnAction?.Invoke(Controller, new object[] { classroom }); }
                catch (Exception e) { Log.Warn("LL drill failed: " + e.Message); }
                return;
            }
            LessonData lesson = data as LessonData;
            if (lesson != null)
            {
                // The row's position in the list is passed as the third argument.
                try { Controller.RunLesson(lesson.LessonControllerName, lesson.LessonKey, _index); }
                catch (Exception e) { Log.Warn("LL run lesson failed: " + e.Message); }
            }
        }

        // One level up inside the game while its Back button is enabled; otherwise we
        // leave the section for the parent instead.
        private void Back()
        {
            // The button is read by reflection on each press. A failure reading interactable
            // leaves enabled false, which sends the user to the parent section.
            Button back = Display != null ? ReadField<Button>(Display, "backButton") : null;
            bool enabled = false;
            try { enabled = back != null && back.interactable; } catch { }
            if (enabled)
            {
                try { Controller?.NavigationStepBack(); }
                catch (Exception e) { Log.Warn("LL back failed: " + e.Message); }
            }
            else
            {
                _escapeToParent();
            }
        }

        private void AnnounceItem(bool interrupt, bool withLevelName)
        {
            List<ILearningLabData> items = Items;
            _lines.Clear();
            _lineIndex = -1;
            // Also covers an empty level, where index 0 is out of range.
            if (_index < 0 || _index >= items.Count)
            {
                _speech.Say(withLevelName ? LevelName() + ", empty" : "empty", interrupt);
                return;
            }
            if (withLevelName)
            {
                // The level name interrupts, and the item is then queued without interrupting so
                // the two are spoken in order.
                _speech.Say(LevelName(), interrupt);
                // Position is 1-based: _index 1 in a 4-item list passes 2 and 4.
                _speech.Say(Announce.Item(ItemLabel(items[_index]), null, _index + 1, items.Count), false);
            }
            else
            {
                _speech.Say(Announce.Item(ItemLabel(items[_index]), null, _index + 1, items.Count), interrupt);
            }
        }

        // Right and Left step through the focused item's own lines: Right from the item's
        // name goes to line 0, Right moves down, Left up, and stepping above the first
        // line returns to the name.
        private void ReadLine(int dir)
        {
            List<ILearningLabData> items = Items;
            if (_index < 0 || _index >= items.Count) return;
            // An item without a description builds an empty list, so this runs again on every
            // press for that item.
            if (_lines.Count == 0) BuildLines(items[_index]);
            int next = _lineIndex + dir;
            // Left while on the name does nothing.
            if (next < -1) return;
            if (next == -1)
            {
                _lineIndex = -1;
                _speech.Say(ItemLabel(items[_index]), true);
                return;
            }
            // Right past the last line does nothing. With one line: Right goes from -1 to 0 and
            // speaks it, Right again stops here, and Left returns to -1 and speaks the name.
            if (next >= _lines.Count) return;
            _lineIndex = next;
            _speech.Say(_lines[_lineIndex], true);
        }

        // The item's description is its one line. An item without one has no lines and
        // Right says nothing.
        private void BuildLines(ILearningLabData item)
        {
            _lines.Clear();
            ClassroomData c = item as ClassroomData;
            // Items that are neither a classroom nor a lesson get null and no lines.
            string desc = c != null ? Loc(c.DescriptionLocId)
                : (item is LessonData l ? Loc(l.DescriptionLocId) : null);
            if (!string.IsNullOrWhiteSpace(desc)) _lines.Add(desc);
        }

        private static string LevelName()
        {
            // Falls back to a fixed title when no level is set.
            return Current != null ? Loc(Current.NameLocId) : "Learning Lab";
        }

        // A level row reads as its name, difficulty and lessons done of total. A lesson row
        // reads as its name and whether it is complete. Level progress also counts the
        // lessons of sub-levels.
        private static string ItemLabel(ILearningLabData item)
        {
            ClassroomData c = item as ClassroomData;
            if (c != null)
            {
                (int done, int total) = Progress(c);
                // Difficulty is appended through its string form.
                return Loc(c.NameLocId) + ", " + c.Difficulty + ", " + done + " of " + total + " lessons";
            }
            if (item is LessonData l)
            {
                return Loc(l.NameLocId) + ", " + (l.LessonStatus == LessonStatus.Complete ? "complete" : "not complete");
            }
            return "item";
        }

        private static (int done, int total) Progress(ClassroomData c)
        {
            int done = 0, total = 0;
            CountLessons(c.LearningLabData, ref done, ref total);
            return (done, total);
        }

        private static void CountLessons(List<ILearningLabData> list, ref int done, ref int total)
        {
            // A null child list adds nothing.
            if (list == null) return;
            foreach (ILearningLabData item in list)
            {
                if (item is LessonData l)
                {
                    total++;
                    if (l.LessonStatus == LessonStatus.Complete) done++;
                }
                else if (item is ClassroomData sub)
                {
                    // Only lessons are counted; sub-levels add their lessons at any depth.
                    // Example: 2 lessons (1 complete) plus a sub-level with 3 (2 complete) gives 3
                    // of 5.
                    CountLessons(sub.LearningLabData, ref done, ref total);
                }
            }
        }

        private static string Loc(string id)
        {
            // An empty or null id yields an empty string.
            if (string.IsNullOrEmpty(id)) return "";
            try
            {
                string s = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
                // A blank result or one containing "(Missing)" is rejected. That case and any
                // exception fall through to returning the raw id.
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("(Missing)")) return s;
            }
            catch { }
            return id;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks up the base types because GetField on a derived type doesn't return private
            // fields declared in its base classes.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Stops at the first field with the name; a value of another type comes back as
                // null.
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
