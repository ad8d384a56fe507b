// Stand-in for the game's IBattlePassData (only what the mods use).

namespace TPCI.Rainier.BattlePass
{
    public interface IBattlePassData
    {
        string ExpansionId { get; }
    }
}
