// Stand-in for the game's HUBRankedController (only what the mods use).
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.UI.MenuCarousel
{
    public class HUBRankedController : MonoBehaviour
    {
        private Button playButton;
    }
}
