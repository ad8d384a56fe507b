// Stand-in for the game's ConsentFlow (only what the mods use).
using UnityEngine;
public class ConsentFlow : MonoBehaviour
{
}
