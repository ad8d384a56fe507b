// Stand-in for the game's PageDragTab (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class PageDragTab : MonoBehaviour
{
    public Toggle toggle;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetLocTextID() { return default; }
}
