// Stand-in for the game's MatchResultsStatEntry (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class MatchResultsStatEntry : MonoBehaviour
{
    private LocText statNameDisplay;
    private LocText statCountDisplay;
}
