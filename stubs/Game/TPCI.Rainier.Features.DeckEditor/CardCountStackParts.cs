// Stand-in for the game's CardCountStackParts (only what the mods use).
using CardDatabase.DataAccess;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class CardCountStackParts : MonoBehaviour
    {
        public ICardDataRow StoredCard;
    }
}
