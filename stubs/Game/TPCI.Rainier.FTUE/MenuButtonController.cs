// Stand-in for the game's MenuButtonController (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.FTUE
{
    public class MenuButtonController : MonoBehaviour
    {
        public Unk_PreviousElement previousElement { get; set; }
    }
}
