// Stand-in for the game's AvatarCustomizationGridItem (only what the mods use).
using UnityEngine;

namespace TPCI.Avatar.Customizations
{
    public class AvatarCustomizationGridItem : MonoBehaviour
    {
    }
}
