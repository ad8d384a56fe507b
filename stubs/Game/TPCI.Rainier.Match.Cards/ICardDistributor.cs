// Stand-in for the game's ICardDistributor (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public interface ICardDistributor
    {
        DistributingEndpoint CurrentDistributingEndpoint { get; }
    }
}
