// Stand-in for the game's SelectionCardOwner (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Rainier.Match.Cards;

namespace TPCI.Rainier.Match.Cards.Ownership
{
    public class SelectionCardOwner : BaseCardOwner
    {
        public bool AreHeldCardsConsideredSelected { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetCardsAccessibleForTargeting() => ownedCards;
    }
}
