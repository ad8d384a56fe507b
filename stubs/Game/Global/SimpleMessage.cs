// Stand-in for the game's SimpleMessage (only what the mods use).
using UnityEngine;
public class SimpleMessage : MonoBehaviour
{
}
