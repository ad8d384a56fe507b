// Stand-in for the game's ClickReleaseAutoPlacementInitiator (only what the mods use).
using System.Collections.Generic;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Interactions.Feedback;

namespace TPCI.Rainier.Match.Targeting
{
    public class ClickReleaseAutoPlacementInitiator : ICardTargetInitiator
    {
        public static ClickReleaseAutoPlacementInitiator ReusableInitiator = new ClickReleaseAutoPlacementInitiator();
        public void EndCardTargetedFeedback(ICard3D card) { }
        public IEnumerable<ITargetStatusChangedListener> GetAuxiliaryStatusChangedListeners() { yield break; }
        public IPlacementReceiverIntersectionTester GetImminentReceiverFinder() => null;
        public InteractionPhase GetTargetCardImminentPlacementPhase() => default;
        public void ModifyElementsForPlacementEvaluation(ICard3D targetCard, List<ICardPlacementReceiver> allEligibleReceivers, bool isEvaluationRunning) { }
        public bool ShouldAttemptPlacement() => true;
        public bool ShouldCancelTarget() => false;
        public void StartCardTargetedFeedback(ICard3D card) { }
    }
}
