// Stand-in for the game's BattleSettings (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class BattleSettings : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show() { gameObject.SetActive(true); }
}
