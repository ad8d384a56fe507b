// Stand-in for the game's NewsOverlay (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.UI.News
{
    public class NewsOverlay : MonoBehaviour
    {
        private LocText headerLoc;
        private RectTransform newsPage;
        private Button closeButton;
        private int _currentPageIndex;
        public int TotalPageCount { get; set; } = 1;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Activate() { _currentPageIndex = 0; gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void NextClicked() { if (_currentPageIndex < TotalPageCount - 1) _currentPageIndex++; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PreviousClicked() { if (_currentPageIndex > 0) _currentPageIndex--; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseClicked() { OnDeActivate(); }
    }
}
