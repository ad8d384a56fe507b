/*
 * Compile-time constants giving the product name, codename and version string.
 */
namespace Accessibility
{
    public static class BuildInfo
    {
        public const string ProductName = "PokemonTCGLiveAccessibility";
        public const string Codename = "SolmeTia";
        public const string Version = "0.1.0";
    }
}
