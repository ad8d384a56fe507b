// Stand-in for the game's MatchOperation (only what the mods use).

namespace _Rainier.Scripts.BattleLog
{
    public class MatchOperation
    {
    }
}
