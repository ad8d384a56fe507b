// Stand-in for the game's DeckSelectPanel (only what the mods use).
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Rainier.Features.DeckManager
{
    public class DeckSelectPanel : MonoBehaviour
    {
        public class SetActiveDeckButtonParts : MonoBehaviour
        {
            private Button setActiveButton;
        }
        private SetActiveDeckButtonParts setActiveDeckButtonParts;
    }
}
