// Stand-in for the game's LearningLabClassroomListDisplay (only what the mods use).
using UnityEngine;

namespace _Rainier.Features.LearningLab
{
    public class LearningLabClassroomListDisplay : MonoBehaviour
    {
    }
}
