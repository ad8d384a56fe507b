/*
 * Lets card placement in a match be driven from the keyboard: SetChosen records the receiver,
 * ArmPlacement lets the next ShouldAttemptPlacement return true once, and the nested finder
 * reports only the chosen receiver as imminent, provided it is among the valid receivers. Reset
 * clears both. The feedback, cancel and listener members do nothing or return empty or default
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using TPCI.Rainier.Match.Interactions.Feedback;
using TPCI.Rainier.Match.Targeting;

namespace PokemonTCGLiveAccessibility.Screens
{
    // A card-target initiator that places the card on the receiver chosen from the keyboard,
    // once placement has been armed.
    internal sealed class KbPlacementInitiator : ICardTargetInitiator, ISupportsAutoPlacement
    {
        private readonly KbReceiverFinder _finder = new KbReceiverFinder();
        /// <summary>
        /// One-shot flag, set by ArmPlacement and consumed by ShouldAttemptPlacement.
        /// </summary>
        private bool _armed;

        public void SetChosen(ICardPlacementReceiver receiver) => _finder.Chosen = receiver;

        public void ArmPlacement() => _armed = true;

        public void Reset()
        {
            _armed = false;
            _finder.Chosen = null;
        }

        public bool IsAutoPlacementSupported => false;

        public IPlacementReceiverIntersectionTester GetImminentReceiverFinder() => _finder;

        public bool ShouldAttemptPlacement()
        {
            if (!_armed)
            {
                return false;
            }
            // Disarms on read, so one ArmPlacement gives exactly one true and later calls return
            // false until armed again.
            _armed = false;
            return true;
        }

        public bool ShouldCancelTarget() => false;

        public void StartCardTargetedFeedback(TPCI.Rainier.Match.Cards.ICard3D card) { }

        public void EndCardTargetedFeedback(TPCI.Rainier.Match.Cards.ICard3D card) { }

        public IEnumerable<ITargetStatusChangedListener> GetAuxiliaryStatusChangedListeners()
        {
            yield break;
        }

        public InteractionPhase GetTargetCardImminentPlacementPhase() => default(InteractionPhase);

        public void ModifyElementsForPlacementEvaluation(
            TPCI.Rainier.Match.Cards.ICard3D targetCard,
            List<ICardPlacementReceiver> allEligibleReceivers,
            bool isEvaluationRunning)
        {
        }

        private sealed class KbReceiverFinder : IPlacementReceiverIntersectionTester
        {
            /// <summary>
            /// Set through SetChosen and cleared by Reset.
            /// </summary>
            public ICardPlacementReceiver Chosen;

            public void FindAndPrioritizeImminentReceivers(
                System.Collections.Generic.IReadOnlyList<ICardPlacementReceiver> validReceivers,
                List<(float pixelDistance, ICardPlacementReceiver receiver)> imminentReceivers)
            {
                ICardPlacementReceiver c = Chosen;
                // A chosen receiver that is not among the valid receivers adds nothing, so no
                // receiver is imminent; a valid one is added with pixel distance 0.
                if (c != null && validReceivers.Contains(c))
                {
                    imminentReceivers.Add((0f, c));
                }
            }
        }
    }
}
