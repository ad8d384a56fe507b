// Stand-in for the game's CardFoilAnimSetting (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class CardFoilAnimSetting : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static string GetDescription(CardFoilAnimOption option) { return "settings_card_foil_anim_" + (int)option + "_desc"; }
}
