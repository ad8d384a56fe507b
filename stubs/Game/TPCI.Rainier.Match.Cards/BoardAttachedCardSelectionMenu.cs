// Stand-in for the game's BoardAttachedCardSelectionMenu (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class BoardAttachedCardSelectionMenu : EntitySelectionOverlay
    {
        // The distributor of the Pokémon stack the host shows (it sets this when its click shows one); null when none shows.
        public ICardDistributor attachmentDistributor;
        [MethodImpl(MethodImplOptions.NoInlining)] public object GetAttachmentDistributor() => attachmentDistributor;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReturnCardsInSelectionModeToTinyBoard() { attachmentDistributor = null; }
    }
}
