// Stand-in for the game's DeckSelectEntry (only what the mods use).
using System.Runtime.CompilerServices;
using SharedSDKUtils;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckManager
{
    public class DeckSelectEntry : MonoBehaviour
    {
        public DeckInfo storedDeck;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReportDeckOptionClicked() { }
        public string DeckName { get; set; }
    }
}
