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
        [MethodImpl(MethodImplOptions.NoInlining)] public void Activate() { gameObject.SetActive(true); ShowPage(0); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void NextClicked() { if (_currentPageIndex < TotalPageCount - 1) ShowPage(_currentPageIndex + 1); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PreviousClicked() { if (_currentPageIndex > 0) ShowPage(_currentPageIndex - 1); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseClicked() { OnDeActivate(); }
        private void ShowPage(int index)
        {
            _currentPageIndex = index;
            if (closeButton != null) closeButton.gameObject.SetActive(index == TotalPageCount - 1);
        }
    }
}
