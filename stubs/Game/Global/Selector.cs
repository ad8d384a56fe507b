// Stand-in for the game's Selector (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class Selector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public T GetValue<T>() { return default; }
}
