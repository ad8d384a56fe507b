// Stand-in for the game's EntitySelectionOverlay (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class EntitySelectionOverlay : BattleMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void SubmitClicked() { isOpen = false; gameObject.SetActive(false); }
    }
}
