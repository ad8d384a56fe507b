// Stand-in for the game's ClassroomData (only what the mods use).
using System.Collections.Generic;

namespace _Rainier.Features.LearningLab
{
    public class ClassroomData : ILearningLabData
    {
        public string DescriptionLocId;
        public object Difficulty;
        public List<ILearningLabData> LearningLabData;
        public string NameLocId;
    }
}
