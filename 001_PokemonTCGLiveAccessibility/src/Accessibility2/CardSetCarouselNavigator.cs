/*
 * Speaks the set carousel and lets Left and Right step it through the game's own scroll call,
 * without holding a selection of its own. The position is found on each use by matching the loaded
 * set id against the setId of the items read from the carousel's private list, so every
 * announcement reflects what the game selected last. The carousel is treated as a single row, so
 * the Move methods only re-announce. DescribeSet builds the spoken line from the localized set
 * name, progress for the classification the callback returns, a new-cards flag and the position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using SharedLogicUtils.source.CardDex;
using TPCI.Rainier.CardDex;
using UnityEngine;

namespace Accessibility2
{
    // Accessible navigation for the card set carousel.
    // The game keeps the selection in HUBCardDexScreenController.LoadedSetId;
    // ArrowScroll(int) steps the carousel.
    internal sealed class CardSetCarouselNavigator : IGridNavigator
    {
        private static readonly FieldInfo carouselItemsField = AccessTools.Field(typeof(CollectionSetCarousel), StringTable.IN());

        private readonly SpeechEngine speech;

        private readonly CollectionSetCarousel carousel;

        /// <summary>
        /// Invoked on every description, so progress follows whatever classification the callback
        /// returns at that moment.
        /// </summary>
        private readonly Func<CardDexClassification> activeClassification;

        public int Index => this.GetSelectedIndex();

        public int Count => this.GetItems().Count;

        /// <summary>
        /// A single row: top and bottom are always true and the column is always 0.
        /// </summary>
        public bool IsAtTopRow => true;

        public bool IsAtBottomRow => true;

        public int CurrentColumn => 0;

        public CardSetCarouselNavigator(SpeechEngine narrator, CollectionSetCarousel carousel, Func<CardDexClassification> activeClassification)
        {
            this.speech = narrator;
            this.carousel = carousel;
            this.activeClassification = activeClassification;
        }

        private List<CollectionCarouselObjectsData> GetItems()
        {
            return carouselItemsField?.GetValue(this.carousel) as List<CollectionCarouselObjectsData> ?? new List<CollectionCarouselObjectsData>();
        }

        /// <summary>
        /// Linear search for the item whose setId equals the loaded set id. When none matches but
        /// items exist, the first item is reported. An empty list gives -1.
        /// </summary>
        private int GetSelectedIndex()
        {
            var items = this.GetItems();
            string loadedSetId = HUBCardDexScreenController.LoadedSetId;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].setId == loadedSetId)
                {
                    return i;
                }
            }
            return (items.Count > 0) ? 0 : -1;
        }

        public void MoveHorizontal(bool announce = true, bool interrupt = true)
        {
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveToRow(int row = -1, bool announce = true, bool interrupt = true)
        {
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveToColumn(int row = -1, bool announce = true, bool interrupt = true)
        {
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveVertical(bool announce = true, bool interrupt = true)
        {
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void ResetPosition()
        {
            if (!Application.isFocused)
            {
                return;
            }
            // Left and Right scroll the game carousel first and then announce. The announcement
            // reads the selection again after the scroll. Enter only re-announces the current set.
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                this.carousel.ArrowScroll(-1);
                this.ExecuteAnnouncements(true, false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                this.carousel.ArrowScroll(1);
                this.ExecuteAnnouncements(true, false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                this.ExecuteAnnouncements(true, false);
            }
        }

        /// <summary>
        /// With a lead-in, the same fixed phrase used for the no-selection case is spoken first,
        /// and the description follows without interrupting.
        /// </summary>
        private void ExecuteAnnouncements(bool includeType, bool selectedIsPreAnnounced)
        {
            List<CollectionCarouselObjectsData> items = this.GetItems();
            int selectedIndex = this.GetSelectedIndex();
            if (selectedIndex < 0 || selectedIndex >= items.Count)
            {
                this.speech.Speak(StringTable.Ik(), includeType);
                return;
            }
            string description = this.DescribeSet(items[selectedIndex], selectedIndex, items.Count);
            if (selectedIsPreAnnounced)
            {
                this.speech.Speak(StringTable.Ik(), includeType);
                this.speech.Speak(description, false);
                return;
            }
            this.speech.Speak(description, includeType);
        }

        private string DescribeSet(CollectionCarouselObjectsData item, int number, int total)
        {
            // The label is looked up under a key made of a fixed prefix plus the lowercased setId.
            // If no localization is found, the raw setId is used, and a fixed fallback covers a
            // null setId.
            string label = CardTextFormatter.LocalizeOrNull(StringTable.e() + (item.setId ?? string.Empty).ToLowerInvariant()) ?? item.setId ?? StringTable.IL();
            var parts = new List<string> { label };
            try
            {
                // Progress is only added when the set has a progress dictionary with a non-null
                // entry for the active classification. Any exception while reading it is swallowed
                // and the progress part is left out.
                Dictionary<CardDexClassification, CardDexProgress> progressByClassification = (item.setProgress != null) ? item.setProgress.SetProgress : null;
                if (progressByClassification != null && progressByClassification.TryGetValue(this.activeClassification.Invoke(), out CardDexProgress progress) && progress != null)
                {
                    parts.Add(string.Format(StringTable.Il(), progress.CardProgress, progress.CardTotal));
                }
            }
            catch
            {
            }
            if (item.setProgress != null && item.setProgress.HasNewCards)
            {
                parts.Add(StringTable.IM());
            }
            // The position is 1-based: number 0 of 8 items is spoken as 1 of 8.
            parts.Add(string.Format(StringTable.Im(), number + 1, total));
            return string.Join(StringTable.d(), parts);
        }
    }
}
