// Stand-in for the game's ClickableCardStack (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class ClickableCardStack : CardCountStackParts
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public Button GetClickableCardStackButton() => GetComponentInChildren<Button>(true);
    }
}
