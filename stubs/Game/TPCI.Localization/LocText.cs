// Stand-in for the game's LocText (only what the mods use).
using UnityEngine;

namespace TPCI.Localization
{
    public class LocText : MonoBehaviour
    {
        public string resourceId;
        public string CurrentText { get; set; }
    }
}
