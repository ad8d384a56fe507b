// Stand-in for the game's HUBDeckSelectController (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MatchLogic;
using SharedSDKUtils;
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Rainier.Features.DeckManager
{
    public class HUBDeckSelectController : MonoBehaviour
    {
        public static Dictionary<GameMode, DeckInfo> activeDecks = new Dictionary<GameMode, DeckInfo>();
        public DeckSelectEntry selectedEntry;
        public DeckInfo openedDeck;
        private Button returnToFriendJoinMatchButton;
        private RectTransform deckGroupingToggleGroup;
        private RectTransform deckSelectGrid;
        private DeckSelectList deckList;
        private DeckSelectPanel deckPanel;
        public static bool IsActiveDeckForMode(GameMode mode, DeckInfo deck) => deck != null && activeDecks.TryGetValue(mode, out var d) && d == deck;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LeaveDeckManager() { OnDeactivate(); }
        private DeckSelectList GetDeckList() => deckList;
        private DeckSelectPanel GetDeckPanel() => deckPanel;
        public void SelectDeck(DeckSelectEntry entry) { selectedEntry = entry; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void CreateNewDeckButtonActions() { }
        [MethodImpl(MethodImplOptions.NoInlining)] private void OpenDeckEditorForDeck(DeckInfo deck) { openedDeck = deck; }
    }
}
