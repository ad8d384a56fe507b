// Stand-in for the game's HUBTopController_L (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
public class HUBTopController_L : MonoBehaviour
{
    public bool allow;
    private List<PersistentNavButtonGroup> persistentNavButtons = new List<PersistentNavButtonGroup>();
    private Transform settingsButton;
}
