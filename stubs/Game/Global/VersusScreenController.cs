// Stand-in for the game's VersusScreenController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class VersusScreenController : MonoBehaviour
{
    private LocText opponentCatchphrase;
    private LocText playerCatchphrase;
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadMatchInfo() { gameObject.SetActive(true); }
}
