// Stand-in for the game's LearningLabScreenController (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _Rainier.Features.LearningLab
{
    public class LearningLabScreenController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void NavigationStepBack() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RunLesson(string lessonControllerName, string lessonKey, int index) { }
    }
}
