// Stand-in for the game's BoardAttachedCardSelectionMenu (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class BoardAttachedCardSelectionMenu : EntitySelectionOverlay
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public object GetAttachmentDistributor() => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReturnCardsInSelectionModeToTinyBoard() { }
    }
}
