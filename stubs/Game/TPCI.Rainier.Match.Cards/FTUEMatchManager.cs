// Stand-in for the game's FTUEMatchManager (only what the mods use).
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class FTUEMatchManager : MonoBehaviour
    {
        public bool blockInputs;
        public Card3D focusedCard;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool DoesFTUEPermitCardReceivability(Card3D card) => default;
        public static FTUEMatchManager Instance { get; set; }
    }
}
