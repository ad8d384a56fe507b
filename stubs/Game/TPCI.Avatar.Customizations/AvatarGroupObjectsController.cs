// Stand-in for the game's AvatarGroupObjectsController (only what the mods use).
using UnityEngine;

namespace TPCI.Avatar.Customizations
{
    public class AvatarGroupObjectsController : MonoBehaviour
    {
    }
}
