// Stand-in for the game's MulliganDisplayOverlay (only what the mods use).
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
public class MulliganDisplayOverlay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Open(string playerName, List<MulliganController.Mulligan> mulligans, Action onComplete) { gameObject.SetActive(true); }
}
