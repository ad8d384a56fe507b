// Stand-in for the game's CraftUnownedCardsButtonController (only what the mods use).
using _Rainier.Scripts.UI.FrontEnd;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class CraftUnownedCardsButtonController : MonoBehaviour
    {
        private LabeledPurchaseButton purchaseButton;
    }
}
