// Stand-in for the game's FTUEAbilityIndicator (only what the mods use).

namespace TPCI.Rainier.FTUE.States.Match.BattleUi
{
    public class FTUEAbilityIndicator
    {
    }
}
