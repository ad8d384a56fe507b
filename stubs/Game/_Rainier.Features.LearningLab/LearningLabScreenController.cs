// Stand-in for the game's LearningLabScreenController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _Rainier.Features.LearningLab
{
    public class LearningLabScreenController : MonoBehaviour
    {
        public LearningLabClassroomListDisplay classroomListDisplay;
        public string runningLessonKey;
        private readonly Stack<ClassroomData> levels = new Stack<ClassroomData>();
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClassroomButtonAction(ClassroomData classroom)
        {
            levels.Push(classroom);
            classroomListDisplay?.SetupDisplay(classroom);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void NavigationStepBack()
        {
            if (levels.Count > 0) levels.Pop();
            if (levels.Count > 0) classroomListDisplay?.SetupDisplay(levels.Peek());
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RunLesson(string lessonControllerName, string lessonKey, int index) { runningLessonKey = lessonKey; }
    }
}
