// Stand-in for the game's MenuCarouselElementUi (only what the mods use).
using MatchLogic;
using UnityEngine;

namespace TPCI.UI.MenuCarousel
{
    public class MenuCarouselElementUi : MonoBehaviour
    {
        public GameMode GameMode;
    }
}
