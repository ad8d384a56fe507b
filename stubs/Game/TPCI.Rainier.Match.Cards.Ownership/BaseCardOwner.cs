// Stand-in for the game's BaseCardOwner (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards.Ownership
{
    public class BaseCardOwner : MonoBehaviour, ICardPlacementReceiver
    {
        public List<Card3D> ownedCards = new List<Card3D>();
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual IEnumerable<Card3D> GetOwnedCards() => ownedCards;
    }
}
