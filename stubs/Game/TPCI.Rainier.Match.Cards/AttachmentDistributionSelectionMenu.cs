// Stand-in for the game's AttachmentDistributionSelectionMenu (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class AttachmentDistributionSelectionMenu : BattleMenu
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<ICardPlacementReceiver> ValidPlacementReceivers(Card3D card) => default;
        public DynamicStringProvider DynamicStringProvider { get; set; }
    }
}
