// Stand-in for the game's HUBProfileController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using SharedSDKUtils;
public class HUBProfileController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SelectItemByIndex(int index, bool b) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetState(AvatarCustomizationType type) { }
}
