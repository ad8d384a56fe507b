// Stand-in for the game's AnimatedSetActive (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class AnimatedSetActive : MonoBehaviour
{
    public bool currentlyVisible;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { currentlyVisible = false; gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsAnimationVisibleAndIdle() { return currentlyVisible && gameObject.activeInHierarchy; }
}
