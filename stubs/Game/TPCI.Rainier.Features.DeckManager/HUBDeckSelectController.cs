// Stand-in for the game's HUBDeckSelectController (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using SharedSDKUtils;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckManager
{
    public class HUBDeckSelectController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsActiveDeckForMode(GameMode mode, DeckInfo deck) => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public void LeaveDeckManager() { }
    }
}
