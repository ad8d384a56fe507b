// Stand-in for the game's ILearningLabData (only what the mods use).

namespace _Rainier.Features.LearningLab
{
    public interface ILearningLabData
    {
    }
}
