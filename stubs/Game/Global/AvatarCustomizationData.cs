// Stand-in for the game's AvatarCustomizationData (only what the mods use).
public class AvatarCustomizationData : CustomizationData
{
}
