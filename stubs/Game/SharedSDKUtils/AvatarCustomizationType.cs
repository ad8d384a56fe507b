// Stand-in for the game's AvatarCustomizationType (only what the mods use).
namespace SharedSDKUtils
{
    public enum AvatarCustomizationType {  }
}
