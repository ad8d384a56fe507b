// Stand-in for the game's CraftAllConfirmOverlay (only what the mods use).
using TMPro;

namespace _Rainier.Scripts.UI.DeckEditor.Collection
{
    public class CraftAllConfirmOverlay : OverlayScreenGroup
    {
        private TMP_Text headerLabel;
        private TMP_Text costLabel;
    }
}
