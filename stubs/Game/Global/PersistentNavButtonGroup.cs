// Stand-in for the game's PersistentNavButtonGroup (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
public class PersistentNavButtonGroup : MonoBehaviour
{
    public Button navButton;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsOn() { return isOn; }
    public bool isOn;
}
