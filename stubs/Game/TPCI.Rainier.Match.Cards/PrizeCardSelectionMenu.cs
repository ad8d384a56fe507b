// Stand-in for the game's PrizeCardSelectionMenu (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class PrizeCardSelectionMenu : MonoBehaviour, ISelectionRequestHandler
    {
        private PrizeController _currentPrizeOwner;
        private List<Card3D> _selectedPrizes = new List<Card3D>();
        public bool IsAwaitingSelection { get; set; }
        public SelectionGroup OnlyGroup { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] private void TryMarkCardSelected(Card3D card, bool b)
        {
            if (!_selectedPrizes.Remove(card)) _selectedPrizes.Add(card);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SubmitSelection() { IsAwaitingSelection = false; gameObject.SetActive(false); }
    }
}
