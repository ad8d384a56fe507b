/*
 * Speaks and moves the CardDex expansion carousel. It reads the set list from the carousel's
 * private `_carouselObjectsData` field. It finds the centered set by matching
 * `HUBCardDexScreenController.LoadedSetId`. `SetLabel` builds the spoken label from the set's
 * name, progress for the current classification, a new-cards flag and its position. Every focus
 * call just announces, and key presses scroll the carousel and then announce.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.CardDex;
using TPCI.Rainier.CardDex;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Screens
{
    // The expansion carousel at the top of CardDex. Left/Right cycle the expansions through
    // CollectionSetCarousel.ArrowScroll; the card grid below it is handled by CardDexGridSection. Exposed as a pseudo
    // nav section that is always both the top and the bottom row, so Down always continues to the grid.
    internal sealed class CardDexCarouselSection : INavSection
    {
        /// <summary>
        /// Resolved once per type. If the field can't be found, `Data()` returns an empty list, so
        /// `Count` is 0 and `Announce` says only "Sets".
        /// </summary>
        private static readonly FieldInfo DataField = AccessTools.Field(typeof(CollectionSetCarousel), "_carouselObjectsData");

        private readonly SpeechEngine _speech;
        private readonly CollectionSetCarousel _carousel;
        private readonly Func<CardDexClassification> _classification;

        public CardDexCarouselSection(SpeechEngine speech, CollectionSetCarousel carousel, Func<CardDexClassification> classification) {
            _speech = speech;
            _carousel = carousel;
            _classification = classification;
        }

        private List<CollectionCarouselObjectsData> Data() =>
            DataField?.GetValue(_carousel) as List<CollectionCarouselObjectsData> ?? new List<CollectionCarouselObjectsData>();

        /// <summary>
        /// The carousel has no index of its own here, so the loaded set id is the position. For ids
        /// [A, B, C] with B loaded, the result is 1. If nothing matches it returns 0, or -1 when
        /// the list is empty.
        /// </summary>
        private int CurrentIndex() {
            var data = Data();
            string loaded = HUBCardDexScreenController.LoadedSetId;
            for (int i = 0; i < data.Count; i++) {
                if (data[i] != null && data[i].setId == loaded) return i;
            }
            return data.Count > 0 ? 0 : -1;
        }

        public int Index => CurrentIndex();
        public int Count => Data().Count;
        public bool IsAtTopRow => true;
        public bool IsAtBottomRow => true;
        public int CurrentColumn => 0;

        public void FocusFirst(bool announce = true, bool interruptPrior = true) { if (announce) Announce(interruptPrior, true); }
        public void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true) { if (announce) Announce(interruptPrior, true); }
        public void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true) { if (announce) Announce(interruptPrior, true); }
        public void RefocusCurrent(bool announce = true, bool interrupt = true) { if (announce) Announce(interrupt, true); }

        public void Tick() {
            if (!Application.isFocused) return;
            // `Announce` runs after `ArrowScroll` returns and reads `LoadedSetId` again, so it
            // speaks whatever set that reports at that moment.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { _carousel.ArrowScroll(-1); Announce(true, false); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { _carousel.ArrowScroll(1); Announce(true, false); return; }
            // Enter doesn't move; it announces the centered expansion again.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Announce(true, false);
        }

        /// <summary>
        /// Focus calls pass `withSection` true, which says "Sets" and then queues the label without
        /// cutting it off. Key presses pass false, so only the label is spoken.
        /// </summary>
        private void Announce(bool interrupt, bool withSection) {
            var data = Data();
            int i = CurrentIndex();
            if (i < 0 || i >= data.Count) { _speech.Say("Sets", interrupt); return; }
            string label = SetLabel(data[i], i, data.Count);
            if (withSection) {
                _speech.Say("Sets", interrupt);
                _speech.Say(label, false);
            } else {
                _speech.Say(label, interrupt);
            }
        }

        // "Name, x of y collected, new cards, set n of total". Set names go through the localization lookup
        // (tcg_<setid>).
        private string SetLabel(CollectionCarouselObjectsData d, int idx, int total) {
            // The localization key is built from the lowercased set id; a null id gives just
            // "tcg_". If the lookup returns null, the raw id is used, then "Set".
            string name = CardDexText.Loc("tcg_" + (d.setId ?? string.Empty).ToLowerInvariant()) ?? d.setId ?? "Set";
            var parts = new List<string> { name };
            // The progress entry is keyed by the classification the delegate returns now. Any
            // exception while reading it only drops the "collected" part of the label.
            try {
                var progress = d.setProgress != null ? d.setProgress.SetProgress : null;
                if (progress != null && progress.TryGetValue(_classification(), out CardDexProgress p) && p != null)
                    parts.Add($"{p.CardProgress} of {p.CardTotal} collected");
            } catch { }
            if (d.setProgress != null && d.setProgress.HasNewCards) parts.Add("new cards");
            // The position is 1-based: index 2 of 5 sets is spoken as "set 3 of 5".
            parts.Add($"set {idx + 1} of {total}");
            return string.Join(", ", parts);
        }
    }
}
