// Stand-in for the game's PrizeController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class PrizeController : MonoBehaviour
    {
        public List<Card3D> prizeCards = new List<Card3D>();
        [MethodImpl(MethodImplOptions.NoInlining)] public Card3D GetPrivateCardAtIndex(int index) => index >= 0 && index < prizeCards.Count ? prizeCards[index] : null;
    }
}
