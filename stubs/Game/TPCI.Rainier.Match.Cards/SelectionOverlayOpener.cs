// Stand-in for the game's SelectionOverlayOpener (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class SelectionOverlayOpener : MonoBehaviour
    {
        public List<MonoBehaviour> overlays = new List<MonoBehaviour>();
        [MethodImpl(MethodImplOptions.NoInlining)] public ISelectionRequestHandler RunSelectionRequest(PlayerSelection selectionRequest)
        {
            foreach (var o in overlays)
                if (o is ISelectionRequestHandler h && o.gameObject.activeInHierarchy) { if (o is BattleMenu m) m.isOpen = true; return h; }
            return null;
        }
    }
}
