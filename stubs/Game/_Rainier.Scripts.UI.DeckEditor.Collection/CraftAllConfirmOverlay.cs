// Stand-in for the game's CraftAllConfirmOverlay (only what the mods use).
using System.Runtime.CompilerServices;

namespace _Rainier.Scripts.UI.DeckEditor.Collection
{
    public class CraftAllConfirmOverlay : OverlayScreenGroup
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
    }
}
