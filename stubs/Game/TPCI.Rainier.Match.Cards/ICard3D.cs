// Stand-in for the game's ICard3D (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public interface ICard3D
    {
    }
}
