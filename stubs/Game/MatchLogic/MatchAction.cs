// Stand-in for the game's MatchAction (only what the mods use).
namespace MatchLogic
{
    public class MatchAction
    {
    }
}
