// Stand-in for the game's CurrencyDisplay (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes;
public class CurrencyDisplay : MonoBehaviour
{
    public CurrencyType currencyType;
    [MethodImpl(MethodImplOptions.NoInlining)] public static List<CurrencyDisplay> GetCurrencyDisplaysByGroup(string group) { return default; }
    public bool IsVisible { get; set; }
}
