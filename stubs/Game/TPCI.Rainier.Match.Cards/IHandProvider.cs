// Stand-in for the game's IHandProvider (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public interface IHandProvider
    {
        HandController Hand { get; }
    }
}
