// Stand-in for the game's ReparentDamageController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class ReparentDamageController : ICardDistributor
    {
        public List<Card3D> damageCards = new List<Card3D>();
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetDamageCards() => damageCards;
        public DistributingEndpoint CurrentDistributingEndpoint { get; set; }
    }
}
