// Stand-in for the game's TimeLeftDisplay (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class TimeLeftDisplay : MonoBehaviour
{
    private LocText timeLeftText;
}
