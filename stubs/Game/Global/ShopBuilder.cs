// Stand-in for the game's ShopBuilder (only what the mods use).
using System.Runtime.CompilerServices;
public class ShopBuilder
{
    [MethodImpl(MethodImplOptions.NoInlining)] public PageDragManager GetPageDragManager() { return pageDragManager; }
    public PageDragManager pageDragManager;
}
