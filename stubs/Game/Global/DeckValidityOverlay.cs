// Stand-in for the game's DeckValidityOverlay (only what the mods use).
using System.Runtime.CompilerServices;
public class DeckValidityOverlay : HUBGroupController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
}
