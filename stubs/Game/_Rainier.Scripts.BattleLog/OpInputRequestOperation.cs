// Stand-in for the game's OpInputRequestOperation (only what the mods use).

namespace _Rainier.Scripts.BattleLog
{
    public class OpInputRequestOperation : MatchOperation
    {
    }
}
