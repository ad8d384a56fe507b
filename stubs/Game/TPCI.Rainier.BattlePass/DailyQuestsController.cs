// Stand-in for the game's DailyQuestsController (only what the mods use).


namespace TPCI.Rainier.BattlePass
{
    public class DailyQuestsController
    {
    }
}
