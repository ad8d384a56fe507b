// Stand-in for the game's HUBOverflowAccessibilitySettingsController (only what the mods use).
using UnityEngine;
public class HUBOverflowAccessibilitySettingsController : MonoBehaviour
{
}
