// Stand-in for the game's CardVariant (only what the mods use).
namespace CardDatabase.DataAccess
{
    public enum CardVariant { Art = 1, MasterBallReverse = 2, PokeBallReverse = 4, Reverse = 8 }
}
