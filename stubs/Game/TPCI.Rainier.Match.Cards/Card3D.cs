// Stand-in for the game's Card3D (only what the mods use).
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
using TPCI.Rainier.Match.Cards.Ownership;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class Card3D : MonoBehaviour, ICardPlacementReceiver, ICard3D
    {
        public bool blockDrag;
        public CardDataRow cardDataRow;
        public bool cardFocused;
        public CardInfo cardInfo;
        public string entityID;
        public BaseCardOwner owner;
        public CardPositioner positioner;
        public CardInteractions Interactions { get; set; }
        public bool IsPublic { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void FocusBlockDrag(bool state) { blockDrag = state; }
    }
}
