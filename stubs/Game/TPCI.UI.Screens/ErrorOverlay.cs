// Stand-in for the game's ErrorOverlay (only what the mods use).
using TMPro;
using TPCI.Localization;

namespace TPCI.UI.Screens
{
    public class ErrorOverlay : OverlayScreenGroup
    {
        private LocText errorLocText;
        private TMP_Text errorText;
        private LocText userActionLocText;
        private TMP_Text userActionText;
    }
}
