// Stand-in for the game's HandController (only what the mods use).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards.Ownership;

namespace TPCI.Rainier.Match.Cards
{
    public class HandController : BaseCardOwner
    {
        public List<HandCardSlot> slots = new List<HandCardSlot>();
        public IEnumerable<HandCardSlot> HandSlots => slots;
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetCardsAccessibleForTargeting() => slots.SelectMany(s => s.cards);
        public override IEnumerable<Card3D> GetOwnedCards() => GetCardsAccessibleForTargeting();
    }
}
