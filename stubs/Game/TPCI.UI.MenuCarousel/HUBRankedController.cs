// Stand-in for the game's HUBRankedController (only what the mods use).
using UnityEngine;

namespace TPCI.UI.MenuCarousel
{
    public class HUBRankedController : MonoBehaviour
    {
    }
}
