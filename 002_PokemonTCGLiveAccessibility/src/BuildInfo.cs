/*
 * Build constants for the mod: its name, used in the startup announcement.
 */
namespace PokemonTCGLiveAccessibility
{
    public static class BuildInfo
    {
        public const string Name    = "PokemonTCGLiveUpdaterAccessibility";
        public const string Author  = "SolmeTia";
        public const string Version = "0.1.0";
    }
}
