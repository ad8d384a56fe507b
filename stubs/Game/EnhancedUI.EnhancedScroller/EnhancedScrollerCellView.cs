// Stand-in for the game's EnhancedScrollerCellView (only what the mods use).
using UnityEngine;
namespace EnhancedUI.EnhancedScroller
{
    public class EnhancedScrollerCellView : MonoBehaviour
    {
    }
}
