// Stand-in for the game's StartEndCapOperation (only what the mods use).

namespace _Rainier.Scripts.BattleLog
{
    public class StartEndCapOperation : MatchOperation
    {
    }
}
