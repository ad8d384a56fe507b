// Stand-in for the game's ICardDataRow (only what the mods use).
using CardDatabase.DataAccess.CardFormat;
namespace CardDatabase.DataAccess
{
    public interface ICardDataRow
    {
        int ArchetypeID { get; }
        CardFormatFlags CardFormatFlags { get; }
        string CardID { get; }
        string CardSetID { get; }
        CardVariant CardVariant { get; }
        string DisplayCardNumber { get; }
        Rarity Rarity { get; }
    }
}
