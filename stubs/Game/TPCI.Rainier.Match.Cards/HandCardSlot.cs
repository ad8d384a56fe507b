// Stand-in for the game's HandCardSlot (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class HandCardSlot
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DoesSlotContainCard(Card3D card) => default;
        public IEnumerable<Card3D> CardsInSlot { get; set; }
    }
}
