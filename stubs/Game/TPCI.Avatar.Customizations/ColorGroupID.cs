// Stand-in for the game's ColorGroupID (only what the mods use).

namespace TPCI.Avatar.Customizations
{
    public enum ColorGroupID
    {
        SkinColor = 0,
        SkinColorCommander = 1,
        EyeColor = 2,
        EyeColorCommander = 3,
        HairColor = 4,
    }
}
