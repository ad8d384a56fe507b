// Stand-in for the game's HUBOverflowSettingsSwitcher (only what the mods use).
using UnityEngine;
public class HUBOverflowSettingsSwitcher : MonoBehaviour
{
    private GameObject _origSettings;
}
