// Stand-in for the game's HUBTabbedSettingsController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
public class HUBTabbedSettingsController : MonoBehaviour
{
    private Dictionary<SettingsType, PageDragTab> _options = new Dictionary<SettingsType, PageDragTab>();
    private SettingsType _currentSettingsType;
    private Dictionary<SettingsType, GameObject> _panels = new Dictionary<SettingsType, GameObject>();
    public enum SettingsType { Unknown = 0, Game = 1, Accessibility = 2 }
}
