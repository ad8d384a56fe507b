// Stand-in for the game's HUBTopController_L (only what the mods use).
using UnityEngine;
public class HUBTopController_L : MonoBehaviour
{
    public bool allow;
}
