// Stand-in for the game's NewsOverlay (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.UI.News
{
    public class NewsOverlay : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseClicked() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void NextClicked() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PreviousClicked() { }
    }
}
