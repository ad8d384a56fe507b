// Stand-in for the game's AddFriendOverlayScreenGroup (only what the mods use).
using UnityEngine;
using UnityEngine.Events;
using System.Runtime.CompilerServices;
public class AddFriendOverlayScreenGroup : MonoBehaviour
{
    public UnityEvent<string> OnAddFriendFail;
    public UnityEvent<string> OnAddFriendSuccess;
    public UnityEvent OnClose;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { }
}
