// Stand-in for the game's GameManager (only what the mods use).
using UnityEngine;
public class GameManager : MonoBehaviour
{
    public AccessibilitySettings Accessibility { get; set; } = new AccessibilitySettings();
}
