// Stand-in for the game's LocalizationManager (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.Localization
{
    public class LocalizationManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public string GetCurrentLanguage() => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public string GetString(string resourceID) => default;
        public static LocalizationManager Instance { get; set; }
    }
}
