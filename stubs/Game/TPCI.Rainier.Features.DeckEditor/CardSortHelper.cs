// Stand-in for the game's CardSortHelper (only what the mods use).
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class CardSortHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static ArchetypeDBCards[] SortDeck(DataDeck deck, CardCategory category) => deck.cards.FindAll(s => s.TotalDeckQuantity() > 0).ToArray();
    }
}
