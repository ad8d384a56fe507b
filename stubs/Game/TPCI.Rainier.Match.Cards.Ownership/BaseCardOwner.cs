// Stand-in for the game's BaseCardOwner (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards.Ownership
{
    public class BaseCardOwner : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetOwnedCards() => default;
    }
}
