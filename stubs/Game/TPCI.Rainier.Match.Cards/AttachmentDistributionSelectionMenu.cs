// Stand-in for the game's AttachmentDistributionSelectionMenu (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class AttachmentDistributionSelectionMenu : BattleMenu
    {
        public HandController handController;
        public List<ICardPlacementReceiver> validReceivers = new List<ICardPlacementReceiver>();
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<ICardPlacementReceiver> ValidPlacementReceivers(Card3D card) => validReceivers;
        [MethodImpl(MethodImplOptions.NoInlining)] private void CompleteReparentingAction(ReparentingCompletion completion) { isOpen = false; gameObject.SetActive(false); }
    }
}
