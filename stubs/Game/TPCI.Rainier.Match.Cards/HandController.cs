// Stand-in for the game's HandController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards.Ownership;

namespace TPCI.Rainier.Match.Cards
{
    public class HandController : BaseCardOwner
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetCardsAccessibleForTargeting() => default;
        public IEnumerable<HandCardSlot> HandSlots { get; set; }
    }
}
