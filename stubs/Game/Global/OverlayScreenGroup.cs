// Stand-in for the game's OverlayScreenGroup (only what the mods use).
using System.Runtime.CompilerServices;
public class OverlayScreenGroup : HUBGroupController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Activate() { OnActivate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void Deactivate() { OnDeActivate(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
}
