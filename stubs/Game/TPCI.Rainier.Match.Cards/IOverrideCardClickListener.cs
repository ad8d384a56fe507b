// Stand-in for the game's IOverrideCardClickListener (only what the mods use).
namespace TPCI.Rainier.Match.Cards
{
    public interface IOverrideCardClickListener : ICardClickListener
    {
    }
}
