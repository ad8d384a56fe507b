// Stand-in for the game's LearningLabClassroomListDisplay (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace _Rainier.Features.LearningLab
{
    public class LearningLabClassroomListDisplay : MonoBehaviour
    {
        private LearningLabScreenController learningLabScreenController;
        private Button backButton;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetupDisplay(ClassroomData classroomData) { gameObject.SetActive(true); }
    }
}
