// Stand-in for the game's HUBOverflowSettingsController (only what the mods use).
using UnityEngine;
public class HUBOverflowSettingsController : MonoBehaviour
{
}
