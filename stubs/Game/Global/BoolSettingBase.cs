// Stand-in for the game's BoolSettingBase (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class BoolSettingBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetToggleLabel(bool value) { return value ? "settings_toggle_on" : "settings_toggle_off"; }
}
