// Stand-in for the game's LandscapeDeckOptions (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class LandscapeDeckOptions : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
}
