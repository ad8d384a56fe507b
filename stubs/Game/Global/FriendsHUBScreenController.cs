// Stand-in for the game's FriendsHUBScreenController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Runtime.CompilerServices;
using RainierClientSDK.source.Friend;
using SharedLogicUtils.source.Services.Query.Contexts;
using _Rainier.Scripts.Utils.Tweening;
public class FriendsHUBScreenController : MonoBehaviour
{
    public UnityEvent OnOpenAddFriend = new UnityEvent();
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenAddFriendOverlay() { OnOpenAddFriend?.Invoke(); }
    private TweenRectTransform tweenerClose;
    private List<FriendInfo> cachedFriends = new List<FriendInfo>();
    private GameObject noFriendsMessage;
    public string selectedFriendId;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SelectFriend(string friendId) { selectedFriendId = friendId; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AcceptFriendRequestAsync(string friendId) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSelectDeclineFriendRequest(string friendId) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenSendJoinMatchOverlay(string friendId, bool isChallenge, FriendDirectMatchContext context) { }
    public Dictionary<string, int> prestige = new Dictionary<string, int>();
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetPrestigeForFriend(FriendInfo friend) { return friend != null && prestige.TryGetValue(friend.id ?? "", out int p) ? p : 0; }
}
