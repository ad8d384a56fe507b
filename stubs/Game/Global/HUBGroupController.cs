// Stand-in for the game's HUBGroupController (only what the mods use).
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBGroupController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CanExit(Action onExit) { return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Deactivate() { gameObject.SetActive(false); }
}
