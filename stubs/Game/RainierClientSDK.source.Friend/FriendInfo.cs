// Stand-in for the game's FriendInfo (only what the mods use).
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.Services.Query.Contexts;
namespace RainierClientSDK.source.Friend
{
    public class FriendInfo
    {
        public object challengeRequest;
        public string id;
        public bool online;
        public FriendRequestType requestType;
        public string screenName;
        [MethodImpl(MethodImplOptions.NoInlining)] public FriendDirectMatchContext GetFriendDirectMatchContext() { return new FriendDirectMatchContext(); }
    }
}
