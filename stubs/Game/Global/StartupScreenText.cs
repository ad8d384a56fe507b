// Stand-in for the game's StartupScreenText (only what the mods use).
using UnityEngine;
using TMPro;
using System.Runtime.CompilerServices;
public class StartupScreenText : MonoBehaviour
{
    private TMP_Text loadingText;
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateLoadString(int step, bool final) { }
}
