// Stand-in for the game's PageDragManager (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class PageDragManager : MonoBehaviour
{
    public int currentPage;
    [MethodImpl(MethodImplOptions.NoInlining)] public GameObject GetCurrentScreen() { return default; }
}
