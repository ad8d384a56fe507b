// Stand-in for the game's UseCardBattleVFXBoolSetting (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class UseCardBattleVFXBoolSetting : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetDescriptionForCardBattleVFX(bool value) { return value ? "settings_card_battle_vfx_on_desc" : "settings_card_battle_vfx_off_desc"; }
}
