// Stand-in for the game's RewardOverlaysController (only what the mods use).
using UnityEngine;
public class RewardOverlaysController : MonoBehaviour
{
    public Component activeCustomView;
    public OverlayScreenGroup activeOverlay;
}
