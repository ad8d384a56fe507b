// Stand-in for the game's PrizeCardSelectionMenu (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class PrizeCardSelectionMenu : MonoBehaviour, ISelectionRequestHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void SubmitSelection() { }
        public bool IsAwaitingSelection { get; set; }
        public SelectionGroup OnlyGroup { get; set; }
    }
}
