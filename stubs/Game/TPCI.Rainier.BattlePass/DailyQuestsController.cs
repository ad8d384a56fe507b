// Stand-in for the game's DailyQuestsController (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.BattlePass
{
    public class DailyQuestsController : MonoBehaviour
    {
        private DailyQuestPanelParts questPanelA;
        private DailyQuestPanelParts questPanelB;
        private DailyQuestPanelParts questPanelC;
    }
}
