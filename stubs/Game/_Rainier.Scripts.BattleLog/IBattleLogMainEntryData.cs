// Stand-in for the game's IBattleLogMainEntryData (only what the mods use).

namespace _Rainier.Scripts.BattleLog
{
    public interface IBattleLogMainEntryData
    {
        string DisplayString { get; }
        string PlainTextDisplayString { get; }
    }
}
