// Stand-in for the game's BoosterPackInteraction (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class BoosterPackInteraction : MonoBehaviour
{
    private int state;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActiveClick() { state++; }
}
