// Stand-in for the game's GameMode (only what the mods use).
namespace MatchLogic
{
    public class GameMode
    {
    }
}
