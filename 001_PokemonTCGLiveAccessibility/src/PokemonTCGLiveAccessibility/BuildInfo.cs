/*
 * Holds the mod's name, author and version as compile-time constants.
 */
namespace PokemonTCGLiveAccessibility
{
    public static class BuildInfo
    {
        public const string Name = "PokemonTCGLiveAccessibility";
        public const string Author = "SolmeTia";
        public const string Version = "0.1.0";
    }
}
