/*
 * Gives keyboard and speech access to the CardDex card grid. The card list is read by reflection
 * from the gallery's `curCollection` on every call. The column count comes from its
 * `contentWindow`'s `numColumns`, falling back to 4. The section keeps only `_index` and turns
 * arrow keys into row and column moves on that flat index. Enter hands the focused card to the
 * `openDetail` callback. The focus methods and `RestoreIndex` clamp the index whenever the list
 * may have changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Rainier.CardDex;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The CardDex page's card grid: the collection gallery's ArchetypeDBCards, read from
    // CardCollectionGalleryView.curCollection. Navigated by the contentWindow's real column count.
    internal sealed class CardDexGridSection : INavSection
    {
        // curCollection lives on the gallery view; contentWindow.numColumns gives the real column count.
        private static readonly FieldInfo CollectionField = AccessTools.Field(typeof(CardCollectionGalleryView), "curCollection");
        /// <summary>
        /// `Columns()` reads this field and then `NumColumnsField` on the object it returns.
        /// </summary>
        private static readonly FieldInfo ContentWindowField = AccessTools.Field(typeof(CardCollectionGalleryView), "contentWindow");
        private static readonly FieldInfo NumColumnsField = AccessTools.Field(typeof(CardDexScrollerController), "numColumns");

        private readonly SpeechEngine _speech;
        private readonly CardCollectionGalleryView _gallery;
        private readonly Action<ArchetypeDBCards> _openDetail;
        /// <summary>
        /// -1 means no card is focused; it is set whenever the list is found empty.
        /// </summary>
        private int _index = 0;

        public CardDexGridSection(SpeechEngine speech, CardCollectionGalleryView gallery, Action<ArchetypeDBCards> openDetail) {
            _speech = speech;
            _gallery = gallery;
            _openDetail = openDetail;
        }

        private List<ArchetypeDBCards> Cards() => CollectionField?.GetValue(_gallery) as List<ArchetypeDBCards> ?? new List<ArchetypeDBCards>();

        /// <summary>
        /// Returns 4 when either field is missing, the value isn't a positive int, or the read
        /// throws.
        /// </summary>
        private int Columns() {
            try {
                object win = ContentWindowField?.GetValue(_gallery);
                if (win != null && NumColumnsField?.GetValue(win) is int c && c > 0) return c;
            } catch { }
            return 4;
        }

        public int Index => _index;
        public int Count => Cards().Count;
        /// <summary>
        /// Column is the index modulo the column count: index 6 in a 4-column grid is column 2.
        /// </summary>
        public int CurrentColumn { get { int c = Columns(); return c > 0 && _index >= 0 ? _index % c : 0; } }
        public bool IsAtTopRow { get { return Cards().Count == 0 || _index < Columns(); } }
        public bool IsAtBottomRow {
            get {
                int n = Cards().Count;
                int c = Columns();
                if (n == 0 || _index < 0 || c <= 0) return true;
                // This is the start of the last row, full or partial: with 10 cards in 4 columns,
                // (9 / 4) * 4 = 8, so indexes 8 and 9 are the bottom row.
                int lastRowStart = ((n - 1) / c) * c;
                return _index >= lastRowStart;
            }
        }

        public void FocusFirst(bool announce = true, bool interruptPrior = true) {
            _index = Cards().Count > 0 ? 0 : -1;
            if (announce) Speak(interruptPrior, true);
        }

        public void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true) {
            int n = Cards().Count;
            int c = Columns();
            if (n == 0) { _index = -1; return; }
            // The preferred column is capped at both the last column and the last card: with 4
            // columns, 3 cards and preferred column 3, focus lands on index 2.
            _index = preferredColumn < 0 ? 0 : Mathf.Min(preferredColumn, Mathf.Min(c - 1, n - 1));
            if (announce) Speak(interruptPrior, true);
        }

        public void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true) {
            int n = Cards().Count;
            int c = Columns();
            if (n == 0) { _index = -1; return; }
            int lastRowStart = ((n - 1) / c) * c;
            // With 10 cards, 4 columns and preferred column 3, min(8 + 3, 9) gives 9, the last
            // real card.
            _index = preferredColumn < 0 ? lastRowStart : Mathf.Min(lastRowStart + preferredColumn, n - 1);
            if (announce) Speak(interruptPrior, true);
        }

        public void RefocusCurrent(bool announce = true, bool interrupt = true) {
            int n = Cards().Count;
            if (n == 0) { _index = -1; return; }
            if (_index < 0 || _index >= n) _index = 0;
            if (announce) Speak(interrupt, true);
        }

        /// <summary>
        /// Sets the index without speaking, clamped into the current list.
        /// </summary>
        public void RestoreIndex(int i) {
            int n = Cards().Count;
            _index = n == 0 ? -1 : Mathf.Clamp(i, 0, n - 1);
        }

        public void Tick() {
            if (!Application.isFocused) return;
            int n = Cards().Count;
            // With no cards every key is ignored, including Enter.
            if (n == 0) return;
            int c = Columns();
            // Left and Right step through the flat list, so Right from the end of one row lands on
            // the start of the next. At either end the key does nothing and says nothing.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { if (_index > 0) { _index--; Speak(true, false); } return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { if (_index < n - 1) { _index++; Speak(true, false); } return; }
            // Up moves only when a card exists a full row above.
            if (Input.GetKeyDown(KeyCode.UpArrow)) { if (_index - c >= 0) { _index -= c; Speak(true, false); } return; }
            // With 10 cards in 4 columns, Down from index 7 would reach 11, which is out of range,
            // so it stops on 9.
            if (Input.GetKeyDown(KeyCode.DownArrow)) {
                if (_index + c < n) { _index += c; Speak(true, false); return; }
                if (_index < n - 1) { _index = n - 1; Speak(true, false); }  // partial last row: stop on the real last card
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
                var cards = Cards();
                // The list is fetched again and the card null-checked before it goes to the
                // callback.
                if (_index >= 0 && _index < cards.Count && cards[_index] != null) _openDetail(cards[_index]);
            }
        }

        /// <summary>
        /// Position is spoken 1-based through `Announce.Item`. Focus calls put "Card collection"
        /// ahead of it.
        /// </summary>
        private void Speak(bool interrupt, bool withSection) {
            var cards = Cards();
            if (_index < 0 || _index >= cards.Count) { _speech.Say("Card collection, no cards", interrupt); return; }
            string label = CardDexText.CardStackLabel(cards[_index]);
            if (withSection) {
                _speech.Say("Card collection", interrupt);
                _speech.Say(Announce.Item(label, null, _index + 1, cards.Count), false);
            } else {
                _speech.Say(Announce.Item(label, null, _index + 1, cards.Count), interrupt);
            }
        }
    }
}
