// Stand-in for the game's BoardSelectionMenu (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class BoardSelectionMenu : BattleMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)] private void SubmitSelection() { isOpen = false; gameObject.SetActive(false); }
    }
}
