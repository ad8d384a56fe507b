/*
 * Lets code place a card onto one chosen receiver without a pointer drag, by standing in as the
 * card-targeting initiator. SetReceiver stores the target in a nested finder, and ArmPlacement
 * raises a one-shot flag that ShouldAttemptPlacement consumes. When asked for imminent receivers,
 * the finder offers only the stored receiver, and only if it is among the candidates passed in.
 * DisarmPlacement clears both the flag and the receiver, and the remaining interface members do
 * nothing or return empty or default values.
 */
using System.Collections.Generic;
using System.Linq;
using TPCI.Rainier.Match;
using TPCI.Rainier.Match.Interactions.Feedback;
using TPCI.Rainier.Match.Targeting;

namespace Accessibility
{
    internal sealed class AutoPlacementTargetInitiator : ICardTargetInitiator, ISupportsAutoPlacement
    {
        /// <summary>
        /// One-shot flag, so a single ArmPlacement yields at most one true from
        /// ShouldAttemptPlacement.
        /// </summary>
        private bool shouldPlace;
        private readonly ImminentReceiverFinder finder = new ImminentReceiverFinder();

        public void SetReceiver(ICardPlacementReceiver receiver)
        {
            finder.Receiver = receiver;
        }

        public void ArmPlacement()
        {
            shouldPlace = true;
        }

        public void DisarmPlacement()
        {
            shouldPlace = false;
            // Clearing the receiver as well means the finder offers nothing until SetReceiver is
            // called again.
            finder.Receiver = null;
        }

        public bool IsAutoPlacementSupported => false;

        public IPlacementReceiverIntersectionTester GetImminentReceiverFinder() => finder;

        /// <summary>
        /// Reads and clears the flag in one step: after ArmPlacement the first call returns true
        /// and later calls return false until it is armed again.
        /// </summary>
        public bool ShouldAttemptPlacement()
        {
            if (!shouldPlace) return false;
            shouldPlace = false;
            return true;
        }

        public bool ShouldCancelTarget() => false;

        public void StartCardTargetedFeedback(TPCI.Rainier.Match.Cards.ICard3D card) { }
        public void EndCardTargetedFeedback(TPCI.Rainier.Match.Cards.ICard3D card) { }

        public IEnumerable<ITargetStatusChangedListener> GetAuxiliaryStatusChangedListeners()
            => Enumerable.Empty<ITargetStatusChangedListener>();

        public InteractionPhase GetTargetCardImminentPlacementPhase()
            => default;

        public void ModifyElementsForPlacementEvaluation(TPCI.Rainier.Match.Cards.ICard3D provider, List<ICardPlacementReceiver> elements, bool includeDef) { }

        private sealed class ImminentReceiverFinder : IPlacementReceiverIntersectionTester
        {
            public ICardPlacementReceiver Receiver;

            /// <summary>
            /// Adds the stored receiver with score 0 only when it is non-null and present in
            /// receivers; the output list is never cleared here, only appended to.
            /// </summary>
            public void FindAndPrioritizeImminentReceivers(
                System.Collections.Generic.IReadOnlyList<ICardPlacementReceiver> receivers,
                System.Collections.Generic.List<(float, ICardPlacementReceiver)> imminentReceivers)
            {
                ICardPlacementReceiver target = Receiver;
                if (target != null && receivers.Contains(target))
                    imminentReceivers.Add((0f, target));
            }
        }
    }
}
