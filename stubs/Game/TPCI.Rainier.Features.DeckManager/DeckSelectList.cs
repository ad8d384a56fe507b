// Stand-in for the game's DeckSelectList (only what the mods use).
using System.Collections.Generic;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckManager
{
    public class DeckSelectList : MonoBehaviour
    {
        private GameObject createDeckPrefab;
        public List<DeckSelectEntry> ActiveDeckEntries { get; } = new List<DeckSelectEntry>();
    }
}
