// Stand-in for the game's PlayerID (only what the mods use).
namespace RainierClientSDK
{
    public enum PlayerID { ONE = 0, TWO = 1 }
}
