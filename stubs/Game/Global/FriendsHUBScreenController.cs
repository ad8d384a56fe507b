// Stand-in for the game's FriendsHUBScreenController (only what the mods use).
using UnityEngine;
using UnityEngine.Events;
using System.Runtime.CompilerServices;
public class FriendsHUBScreenController : MonoBehaviour
{
    public UnityEvent OnOpenAddFriend;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenAddFriendOverlay() { }
}
