// Stand-in for the game's HUBOverflowMenuController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBOverflowMenuController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Dismiss() { }
    public OverlayScreenGroup MyOverlayScreenGroup { get; set; }
}
