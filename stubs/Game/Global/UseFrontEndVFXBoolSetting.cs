// Stand-in for the game's UseFrontEndVFXBoolSetting (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class UseFrontEndVFXBoolSetting : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetDescriptionForFrontEndVFX(bool value) { return value ? "settings_front_end_vfx_on_desc" : "settings_front_end_vfx_off_desc"; }
}
