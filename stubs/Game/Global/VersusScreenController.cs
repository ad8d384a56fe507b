// Stand-in for the game's VersusScreenController (only what the mods use).
using UnityEngine;
public class VersusScreenController : MonoBehaviour
{
}
