// Stand-in for the game's LocalizationManager (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Localization
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; set; }
        public string currentLanguage = "en";
        public Dictionary<string, string> strings = new Dictionary<string, string>();
        public string GetCurrentLanguage() => currentLanguage;
        [MethodImpl(MethodImplOptions.NoInlining)] public string GetString(string resourceID) => resourceID != null && strings.TryGetValue(resourceID, out var s) ? s : null;
    }
}
