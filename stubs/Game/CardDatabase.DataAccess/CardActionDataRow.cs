// Stand-in for the game's CardActionDataRow (only what the mods use).
namespace CardDatabase.DataAccess
{
    public class CardActionDataRow
    {
        public string Cost;
        public string Damage;
        public string Name;
        public string Text;
    }
}
