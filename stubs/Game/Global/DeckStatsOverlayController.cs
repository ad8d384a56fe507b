// Stand-in for the game's DeckStatsOverlayController (only what the mods use).
using System.Runtime.CompilerServices;
public class DeckStatsOverlayController : HUBGroupController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Deactivate() { }
}
