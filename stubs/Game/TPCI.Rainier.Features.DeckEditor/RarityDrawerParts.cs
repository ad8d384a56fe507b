// Stand-in for the game's RarityDrawerParts (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class RarityDrawerParts : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void HideRarityDrawer() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowRarityDrawer() { }
    }
}
