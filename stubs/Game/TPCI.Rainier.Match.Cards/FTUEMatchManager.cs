// Stand-in for the game's FTUEMatchManager (only what the mods use).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class FTUEMatchManager : MonoBehaviour
    {
        public bool blockInputs;
        public Card3D focusedCard;
        public static FTUEMatchManager Instance { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DoesFTUEPermitCardReceivability(Card3D card) => focusedCard == null || focusedCard == card;
        [MethodImpl(MethodImplOptions.NoInlining)] private bool DoesFTUEPermitCardTargetability(Card3D card) => focusedCard == null || focusedCard == card;
        [MethodImpl(MethodImplOptions.NoInlining)] public void DragDamageBlockCards(bool block) { blockInputs = block; }
    }
}
