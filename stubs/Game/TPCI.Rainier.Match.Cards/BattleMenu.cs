// Stand-in for the game's BattleMenu (only what the mods use).
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class BattleMenu : MonoBehaviour, ISelectionRequestHandler
    {
        public bool isOpen;
        public DynamicStringProvider DynamicStringProvider { get; set; } = new DynamicStringProvider();
    }
}
