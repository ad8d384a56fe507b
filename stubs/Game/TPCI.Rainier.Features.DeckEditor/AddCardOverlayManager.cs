// Stand-in for the game's AddCardOverlayManager (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class AddCardOverlayManager : BigCardOverlayController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddClicked() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CloseAddCardOverlay() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void PurchaseCardButtonActions() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveClicked() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { }
        public delegate void ArchetypeChangedDelegate();
        public enum CardLocation
        {
        }
    }
}
