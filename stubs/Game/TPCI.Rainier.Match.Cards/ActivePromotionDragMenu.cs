// Stand-in for the game's ActivePromotionDragMenu (only what the mods use).
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class ActivePromotionDragMenu : BattleMenu, ISupportsAutoPlacement
    {
        public bool IsAutoPlacementSupported { get; set; }
    }
}
