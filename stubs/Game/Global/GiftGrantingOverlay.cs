// Stand-in for the game's GiftGrantingOverlay (only what the mods use).
using UnityEngine;
public class GiftGrantingOverlay : MonoBehaviour
{
}
