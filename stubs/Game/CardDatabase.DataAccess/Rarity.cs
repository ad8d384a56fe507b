// Stand-in for the game's Rarity (only what the mods use).
namespace CardDatabase.DataAccess
{
    public class Rarity
    {
        public string LocRarityCode;
    }
}
