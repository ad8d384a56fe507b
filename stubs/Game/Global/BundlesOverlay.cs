// Stand-in for the game's BundlesOverlay (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class BundlesOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
}
