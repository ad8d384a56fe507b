// Stand-in for the game's ModalElementContainer (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
public class ModalElementContainer : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { }
    public List<GameObject> CurrentOptions { get; set; }
    public enum BlockerState { BlockOnly = 0, BlockAndClosesOnClick = 1 }
}
