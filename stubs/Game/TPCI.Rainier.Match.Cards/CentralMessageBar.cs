// Stand-in for the game's CentralMessageBar (only what the mods use): the match's instruction bar with its Done button.
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class CentralMessageBar : MonoBehaviour
    {
        public string CurrText { get; set; }
        public Transform DoneButtonTransform { get; set; }
    }
}
