// Stand-in for the game's HUBPlayScreenController (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.UI.MenuCarousel
{
    public class HUBPlayScreenController : MonoBehaviour
    {
        private HUBGameModeController gameModeController;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
    }
}
