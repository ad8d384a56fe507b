// Stand-in for the game's HUBProfileScreenController (only what the mods use).
using UnityEngine;
public class HUBProfileScreenController : MonoBehaviour
{
}
