// Stand-in for the game's HUBGroupController (only what the mods use).
using System;
using UnityEngine;
using System.Runtime.CompilerServices;
public class HUBGroupController : MonoBehaviour
{
    // Whether the group may close now (the host sets it); when it may not, the exit action waits in pendingExit for the
    // host to run.
    public bool canExit = true;
    public Action pendingExit;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CanExit(Action onExit)
    {
        if (!canExit) pendingExit = onExit;
        return canExit;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Deactivate() { gameObject.SetActive(false); }
}
