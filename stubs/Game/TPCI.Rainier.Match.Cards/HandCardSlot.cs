// Stand-in for the game's HandCardSlot (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class HandCardSlot
    {
        public List<Card3D> cards = new List<Card3D>();
        public IEnumerable<Card3D> CardsInSlot => cards;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DoesSlotContainCard(Card3D card) => cards.Contains(card);
    }
}
