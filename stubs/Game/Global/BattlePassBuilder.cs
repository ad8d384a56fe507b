// Stand-in for the game's BattlePassBuilder (only what the mods use).
using TPCI.Rainier.BattlePass;
public class BattlePassBuilder
{
    public IBattlePassData LoadedBattlePassData;
}
