// Stand-in for the game's GenericFilterTab (only what the mods use).

namespace TPCI.Rainier.Features.DeckEditor
{
    public class GenericFilterTab<T>
    {
        public string FilterName;
        public ColoredEventTriggerToggle Toggle;
    }
}
