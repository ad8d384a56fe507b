// Stand-in for the game's EnhancedScroller (only what the mods use).
using UnityEngine;
using EnhancedUI;
namespace EnhancedUI.EnhancedScroller
{
    public class EnhancedScroller : MonoBehaviour
    {
        public SmallList<EnhancedScrollerCellView> ActiveCellViews { get; set; }
    }
}
