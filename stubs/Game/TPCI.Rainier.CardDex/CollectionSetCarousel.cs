// Stand-in for the game's CollectionSetCarousel (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CollectionSetCarousel : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void ArrowScroll(int direction) { }
    }
}
