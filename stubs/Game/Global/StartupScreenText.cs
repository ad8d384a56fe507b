// Stand-in for the game's StartupScreenText (only what the mods use).
using UnityEngine;
public class StartupScreenText : MonoBehaviour
{
}
