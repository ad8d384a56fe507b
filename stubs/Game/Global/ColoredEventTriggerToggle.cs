// Stand-in for the game's ColoredEventTriggerToggle (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
public class ColoredEventTriggerToggle : MonoBehaviour
{
    public Toggle MyToggle;
}
