// Stand-in for the game's PlayerPos (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public enum PlayerPos
    {
        ACTIVE = 0,
        BENCH = 1,
        DECK = 2,
        DISCARD = 3,
        HAND = 4,
        LOST_ZONE = 5,
        PRIZE = 6,
        STADIUM = 7,
        UNKNOWN = 8,
    }
}
