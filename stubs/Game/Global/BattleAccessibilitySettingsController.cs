// Stand-in for the game's BattleAccessibilitySettingsController (only what the mods use).
using UnityEngine;
public class BattleAccessibilitySettingsController : MonoBehaviour
{
}
