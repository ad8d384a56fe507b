// Stand-in for the game's LessonStatus (only what the mods use).
namespace SharedLogicUtils.source.LearningLab
{
    public enum LessonStatus { Complete = 0 }
}
