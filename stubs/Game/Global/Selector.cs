// Stand-in for the game's Selector (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class Selector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public T GetValue<T>() { return value is T t ? t : default; }
    private Button leftButton;
    private Button rightButton;
    private LocText locText;
    public object value;
}
