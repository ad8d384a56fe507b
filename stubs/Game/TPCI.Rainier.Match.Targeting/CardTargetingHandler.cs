// Stand-in for the game's CardTargetingHandler (only what the mods use).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards;

namespace TPCI.Rainier.Match.Targeting
{
    public class CardTargetingHandler
    {
        public event Action OnPlacementEvaluationEnded;
        public event Action<ITargetCardPlacementContext> OnTargetabilityEvaluated;
        public Func<Card3D, bool> SecondaryIsCardTargetable;
        public Card3D targetedCard;
        private ICardTargetInitiator initiator;
        // Raised when a card is taken as the target (a selection menu marks it).
        public event Action<Card3D> OnCardTargeted;
        public bool AreAnyCardsTargetable { get; set; }
        public string CurrentContextLabel { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClearTarget(bool a = false, bool b = false) { targetedCard = null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsCardTargetable(Card3D card) => card != null && (SecondaryIsCardTargetable == null || SecondaryIsCardTargetable(card));
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshPlacementContext() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TryTargetCard(Card3D card, ICardTargetInitiator initiator, bool b)
        {
            if (!IsCardTargetable(card)) return false;
            targetedCard = card;
            this.initiator = initiator;
            OnCardTargeted?.Invoke(card);
            return true;
        }
        // The game's placement step for the held card: when its initiator asks to place, the receiver its finder ranks first
        // among the valid ones gets the card (placed), then the evaluation ends.
        public void EvaluatePlacement(IReadOnlyList<ICardPlacementReceiver> validReceivers, Action<Card3D, ICardPlacementReceiver> placed)
        {
            if (targetedCard == null || initiator == null || !initiator.ShouldAttemptPlacement()) return;
            var found = new List<(float pixelDistance, ICardPlacementReceiver receiver)>();
            initiator.GetImminentReceiverFinder()?.FindAndPrioritizeImminentReceivers(validReceivers, found);
            var card = targetedCard;
            ClearTarget();
            if (found.Count > 0) placed(card, found.OrderBy(f => f.pixelDistance).First().receiver);
            OnPlacementEvaluationEnded?.Invoke();
        }
    }
}
