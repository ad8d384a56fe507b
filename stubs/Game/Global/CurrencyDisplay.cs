// Stand-in for the game's CurrencyDisplay (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes;
using TPCI.Localization;
public class CurrencyDisplay : MonoBehaviour
{
    public CurrencyType currencyType;
    [MethodImpl(MethodImplOptions.NoInlining)] public static List<CurrencyDisplay> GetCurrencyDisplaysByGroup(string group) { var list = new List<CurrencyDisplay>(); foreach (var d in Resources.FindObjectsOfTypeAll<CurrencyDisplay>()) if (d.group == group) list.Add(d); return list; }
    public bool IsVisible => isActiveAndEnabled;
    public string group;
    private LocText currencyText;
}
