// Stand-in for the game's FTUEDeckEditorIndicator (only what the mods use).
namespace TPCI.Rainier.FTUE
{
    public class FTUEDeckEditorIndicator
    {
        public enum DeckEditorElement { LibraryCard, OpenableLibraryCard, AddCard, DeckCard, RemoveCard, PokemonTab, TrainerTab, EnergyTab, DeckCountTab, Home, Back }
        private string cardId;
        private DeckEditorElement element;
    }
}
