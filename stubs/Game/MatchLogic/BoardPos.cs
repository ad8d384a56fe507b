// Stand-in for the game's BoardPos (only what the mods use).
namespace MatchLogic
{
    public struct BoardPos
    {
    }
}
