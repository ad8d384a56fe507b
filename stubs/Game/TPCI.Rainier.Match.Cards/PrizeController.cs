// Stand-in for the game's PrizeController (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class PrizeController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public Card3D GetPrivateCardAtIndex(int index) => default;
    }
}
