// Stand-in for the game's DynamicStringProvider (only what the mods use).
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class DynamicStringProvider
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public string UpdateSelectionLocStrings(string locId, LocParams locParams) => TPCI.Localization.LocalizationManager.Instance?.GetString(locId) ?? locId;
    }
}
