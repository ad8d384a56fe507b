// Stand-in for the game's ActionSelectionOverlay (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class ActionSelectionOverlay : BattleMenu
    {
        public int selectedIndex = -1;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SelectOption(int index) { selectedIndex = index; isOpen = false; gameObject.SetActive(false); }
    }
}
