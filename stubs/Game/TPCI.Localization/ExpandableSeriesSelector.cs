// Stand-in for the game's ExpandableSeriesSelector (only what the mods use).
using UnityEngine;

namespace TPCI.Localization
{
    public class ExpandableSeriesSelector : MonoBehaviour
    {
    }
}
