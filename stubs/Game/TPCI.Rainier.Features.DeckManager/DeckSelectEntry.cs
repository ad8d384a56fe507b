// Stand-in for the game's DeckSelectEntry (only what the mods use).
using System.Runtime.CompilerServices;
using SharedSDKUtils;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckManager
{
    public class DeckSelectEntry : MonoBehaviour
    {
        public DeckInfo storedDeck;
        public string DeckName => storedDeck?.deckName;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReportDeckOptionClicked() { GetComponentInParent<HUBDeckSelectController>(true)?.SelectDeck(this); }
    }
}
