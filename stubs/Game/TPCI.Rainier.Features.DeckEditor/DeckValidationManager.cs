// Stand-in for the game's DeckValidationManager (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class DeckValidationManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetDeckSizeForGameMode(GameMode mode) => default;
    }
}
