// Stand-in for the game's CardDropAction (only what the mods use).

namespace TPCI.Rainier.Features.DeckEditor.CardEditorDrag
{
    public enum CardDropAction
    {
        AddToDeck = 0,
        AddToInventory = 1,
    }
}
