// Stand-in for the game's DistributeDamageFromCardOnClick (only what the mods use).


namespace TPCI.Rainier.Match.Cards
{
    public class DistributeDamageFromCardOnClick
    {
    }
}
