// Stand-in for the game's CardCategory (only what the mods use).
namespace CardDatabase.DataAccess
{
    public enum CardCategory { Deck = 0, Trainer = 1, Energy_Card = 2 }
}
