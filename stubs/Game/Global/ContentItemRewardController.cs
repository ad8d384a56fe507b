// Stand-in for the game's ContentItemRewardController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class ContentItemRewardController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnClick() { }
    protected GrantedItem itemData;
    protected ContentItemRewardUI ui;
}
