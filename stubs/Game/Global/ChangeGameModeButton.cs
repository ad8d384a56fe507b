// Stand-in for the game's ChangeGameModeButton (only what the mods use).
using UnityEngine;
public class ChangeGameModeButton : MonoBehaviour
{
}
