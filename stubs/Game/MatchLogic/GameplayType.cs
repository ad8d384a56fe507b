// Stand-in for the game's GameplayType (only what the mods use).
namespace MatchLogic
{
    public enum GameplayType { BladesAndBows = 0, CasualPlay = 1, LearnToPlayLessons = 2, Ranked = 3 }
}
