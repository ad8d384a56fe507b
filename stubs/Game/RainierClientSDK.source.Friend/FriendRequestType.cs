// Stand-in for the game's FriendRequestType (only what the mods use).
namespace RainierClientSDK.source.Friend
{
    public enum FriendRequestType { Pending = 0 }
}
