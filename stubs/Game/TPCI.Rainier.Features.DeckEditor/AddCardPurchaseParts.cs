// Stand-in for the game's AddCardPurchaseParts (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class AddCardPurchaseParts : MonoBehaviour
    {
    }
}
