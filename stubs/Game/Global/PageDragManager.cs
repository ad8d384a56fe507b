// Stand-in for the game's PageDragManager (only what the mods use).
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
public class PageDragManager : MonoBehaviour
{
    public int currentPage;
    [MethodImpl(MethodImplOptions.NoInlining)] public GameObject GetCurrentScreen() { return currentPage >= 0 && currentPage < screens.Count ? screens[currentPage] : null; }
    public List<GameObject> screens = new List<GameObject>();
}
