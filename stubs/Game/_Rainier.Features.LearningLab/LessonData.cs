// Stand-in for the game's LessonData (only what the mods use).
using SharedLogicUtils.source.LearningLab;

namespace _Rainier.Features.LearningLab
{
    public class LessonData : ILearningLabData
    {
        public string DescriptionLocId;
        public string LessonControllerName;
        public string LessonKey;
        public LessonStatus LessonStatus;
        public string NameLocId;
    }
}
