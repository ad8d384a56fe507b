// Stand-in for the game's TextSelectionOverlay (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class TextSelectionOverlay : BattleMenu
    {
        public List<string> options = new List<string>();
        public int selectedIndex = -1;
        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetOptions() => options;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectOption(int index) { selectedIndex = index; isOpen = false; gameObject.SetActive(false); }
    }
}
