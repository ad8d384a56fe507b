// Stand-in for the game's HUBEditDeckController (only what the mods use).
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
using MatchLogic;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class HUBEditDeckController : HUBGroupController
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddCard(ICardDataRow card, bool b) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool CanAddCard(ICardDataRow card, GameMode mode) => default;
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveCard(ICardDataRow card) { }
        public Unk_CollectionDrawer CollectionDrawer { get; set; }
        public Unk_DataDeck DataDeck { get; set; }
        public Unk_DeckPanel DeckPanel { get; set; }
        public static bool IsEditorDragging { get; set; }
    }
}
