// Stand-in for the game's PageDragTab (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class PageDragTab : MonoBehaviour
{
    public Toggle toggle;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetLocTextID() { return locTextObj != null ? locTextObj.resourceId : null; }
    private LocText locTextObj;
}
