// Stand-in for the game's HUBPlayScreenController (only what the mods use).
using UnityEngine;

namespace TPCI.UI.MenuCarousel
{
    public class HUBPlayScreenController : MonoBehaviour
    {
    }
}
