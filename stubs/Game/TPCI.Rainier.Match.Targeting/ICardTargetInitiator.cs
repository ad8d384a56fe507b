// Stand-in for the game's ICardTargetInitiator (only what the mods use).
using System.Collections.Generic;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Interactions.Feedback;

namespace TPCI.Rainier.Match.Targeting
{
    public interface ICardTargetInitiator
    {
        void EndCardTargetedFeedback(ICard3D card);
        IEnumerable<ITargetStatusChangedListener> GetAuxiliaryStatusChangedListeners();
        IPlacementReceiverIntersectionTester GetImminentReceiverFinder();
        InteractionPhase GetTargetCardImminentPlacementPhase();
        void ModifyElementsForPlacementEvaluation(ICard3D targetCard, List<ICardPlacementReceiver> allEligibleReceivers, bool isEvaluationRunning);
        bool ShouldAttemptPlacement();
        bool ShouldCancelTarget();
        void StartCardTargetedFeedback(ICard3D card);
    }
}
