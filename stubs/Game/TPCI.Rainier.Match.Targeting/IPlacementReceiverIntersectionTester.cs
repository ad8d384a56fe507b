// Stand-in for the game's IPlacementReceiverIntersectionTester (only what the mods use).
using System.Collections.Generic;

namespace TPCI.Rainier.Match.Targeting
{
    public interface IPlacementReceiverIntersectionTester
    {
        void FindAndPrioritizeImminentReceivers(IReadOnlyList<ICardPlacementReceiver> validReceivers, List<(float pixelDistance, ICardPlacementReceiver receiver)> imminentReceivers);
    }
}
