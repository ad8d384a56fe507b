// Stand-in for the game's CardTargetingHandler (only what the mods use).
using System;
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
        public bool AreAnyCardsTargetable { get; set; }
        public string CurrentContextLabel { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClearTarget(bool a = false, bool b = false) { targetedCard = null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsCardTargetable(Card3D card) => card != null && (SecondaryIsCardTargetable == null || SecondaryIsCardTargetable(card));
        [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshPlacementContext() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TryTargetCard(Card3D card, ICardTargetInitiator initiator, bool b)
        {
            if (!IsCardTargetable(card)) return false;
            targetedCard = card;
            return true;
        }
    }
}
