// Stand-in for the game's HUBTabbedSettingsController (only what the mods use).
using UnityEngine;
public class HUBTabbedSettingsController : MonoBehaviour
{
    public enum SettingsType { Unknown = 0, Game = 1, Accessibility = 2 }
}
