// Stand-in for the game's GameBoardAnimSetting (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class GameBoardAnimSetting : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetDescription(bool value) { return value ? "settings_board_anim_on_desc" : "settings_board_anim_off_desc"; }
}
