// Stand-in for the game's MulliganDisplayOverlay (only what the mods use).
using UnityEngine;
public class MulliganDisplayOverlay : MonoBehaviour
{
}
