// Stand-in for the game's ReparentDamageController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class ReparentDamageController : ICardDistributor
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<Card3D> GetDamageCards() => default;
        public Unk_DistributingEndpoint CurrentDistributingEndpoint { get; set; }
    }
}
