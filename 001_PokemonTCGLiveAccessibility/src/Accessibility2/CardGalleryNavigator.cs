/*
 * Tracks a keyboard selection over the card list that the gallery view keeps in a private field.
 * The list is treated as a row-major grid whose width comes from the view's scroller, and each
 * card is spoken as it is reached. Every property and move reads the list and the column count
 * again, so the selected index is the only state kept here. The Move methods and SetSelectedIndex
 * place the selection from outside. ResetPosition reacts to keys pressed this frame, hands the
 * chosen card to the perform callback, and ends in ExecuteAnnouncements like the Move methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using HarmonyLib;
using Localization2;
using TPCI.Rainier.CardDex;
using UnityEngine;

namespace Accessibility2
{
    // Accessible grid navigation for CardCollectionGalleryView, working against the
    // cards of the current page. Private fields are read via cached reflection.
    internal sealed class CardGalleryNavigator : IGridNavigator
    {
        /// <summary>
        /// If a field is not found, its handle stays null. Every reader below uses ?. on it, so a
        /// missing field gives an empty list or the default width instead of an exception.
        /// </summary>
        private static readonly FieldInfo cardsField = AccessTools.Field(typeof(CardCollectionGalleryView), StringTable.Io());

        private static readonly FieldInfo scrollerField = AccessTools.Field(typeof(CardCollectionGalleryView), StringTable.IP());

        /// <summary>
        /// The column count is read from the scroller object, not from the gallery itself.
        /// </summary>
        private static readonly FieldInfo columnCountField = AccessTools.Field(typeof(CardDexScrollerController), StringTable.Ip());

        private readonly SpeechEngine speech;

        private readonly CardCollectionGalleryView gallery;

        private readonly Action<ArchetypeDBCards> perform;

        /// <summary>
        /// Position in the flat list: row = index / width, column = index % width. A value of -1
        /// means nothing is selected.
        /// </summary>
        private int selectedIndex;

        /// <summary>
        /// A missing field or a value of another type gives a fresh empty list, so callers see
        /// Count 0 and never null.
        /// </summary>
        private List<ArchetypeDBCards> GetCards()
        {
            return cardsField?.GetValue(this.gallery) as List<ArchetypeDBCards> ?? new List<ArchetypeDBCards>();
        }

        /// <summary>
        /// Returns the scroller's column count when it is a positive int. It returns 4 when the
        /// scroller or field is missing, the value is not a positive int, or the read throws.
        /// Because the result is never zero or less, the divisions by width below cannot divide by
        /// zero.
        /// </summary>
        private int GetColumnCount()
        {
            try
            {
                var scroller = scrollerField?.GetValue(this.gallery);
                if (scroller != null)
                {
                    var cols = columnCountField?.GetValue(scroller);
                    if (cols is int c && c > 0)
                    {
                        return c;
                    }
                }
            }
            catch
            {
            }
            return 4;
        }

        public int Index
        {
            get
            {
                return this.selectedIndex;
            }
        }

        public int Count
        {
            get
            {
                return this.GetCards().Count;
            }
        }

        /// <summary>
        /// Example: width 4 and selectedIndex 6 give column 2. A negative index reports column 0.
        /// </summary>
        public int CurrentColumn
        {
            get
            {
                int s = this.GetColumnCount();
                if (s <= 0 || this.selectedIndex < 0)
                {
                    return 0;
                }
                return this.selectedIndex % s;
            }
        }

        public bool IsAtTopRow
        {
            get
            {
                // Any index below the width is in the first row. An empty list also counts as the
                // top row.
                return this.GetCards().Count == 0 || this.selectedIndex < this.GetColumnCount();
            }
        }

        public bool IsAtBottomRow
        {
            get
            {
                int count = this.GetCards().Count;
                int s = this.GetColumnCount();
                if (count == 0 || this.selectedIndex < 0 || s <= 0)
                {
                    return true;
                }
                // lastRowStart is the first index of the last row, which may be partial. Example:
                // 10 cards at width 4 give (9 / 4) * 4 = 8, so indices 8 and 9 are on the bottom
                // row.
                int lastRowStart = ((count - 1) / s) * s;
                return this.selectedIndex >= lastRowStart;
            }
        }

        public CardGalleryNavigator(SpeechEngine narrator, CardCollectionGalleryView gallery, Action<ArchetypeDBCards> perform)
        {
            this.speech = narrator;
            this.gallery = gallery;
            this.perform = perform;
        }

        public void MoveHorizontal(bool announce = true, bool interrupt = true)
        {
            // Puts the selection on the first card, or on -1 when the list is empty. If asked, it
            // then speaks the lead-in and the card.
            this.selectedIndex = (this.GetCards().Count > 0) ? 0 : -1;
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveToRow(int row = -1, bool announce = true, bool interrupt = true)
        {
            var items = this.GetCards();
            int width = this.GetColumnCount();
            if (items.Count == 0)
            {
                this.selectedIndex = -1;
                return;
            }
            // The result always lies in the first row. A negative value selects index 0; otherwise
            // the index is capped at both the last column and the last card. Example: width 4, 3
            // cards and row 5 give min(5, min(3, 2)) = 2.
            this.selectedIndex = (row < 0) ? 0 : Mathf.Min(row, Mathf.Min(width - 1, items.Count - 1));
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveToColumn(int row = -1, bool announce = true, bool interrupt = true)
        {
            var items = this.GetCards();
            int width = this.GetColumnCount();
            if (items.Count == 0)
            {
                this.selectedIndex = -1;
                return;
            }
            // Selects within the last row. A negative value picks its first card; otherwise the
            // value is an offset from its start, capped at the last card. Example: 10 cards at
            // width 4 give lastRowStart 8, so -1 selects 8 and 3 selects min(11, 9) = 9.
            int lastRowStart = ((items.Count - 1) / width) * width;
            this.selectedIndex = (row < 0) ? lastRowStart : Mathf.Min(lastRowStart + row, items.Count - 1);
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void MoveVertical(bool announce = true, bool interrupt = true)
        {
            int count = this.GetCards().Count;
            if (count == 0)
            {
                this.selectedIndex = -1;
                return;
            }
            // A valid selection stays where it is. Only an out-of-range index, such as -1 or an
            // index past a list that has shrunk, is reset to 0 before announcing.
            if (this.selectedIndex < 0 || this.selectedIndex >= count)
            {
                this.selectedIndex = 0;
            }
            if (announce)
            {
                this.ExecuteAnnouncements(interrupt, true);
            }
        }

        public void SetSelectedIndex(int index)
        {
            int count = this.GetCards().Count;
            // Clamps into [0, count - 1] without speaking. Example: 5 cards and index 9 give 4. An
            // empty list gives -1.
            this.selectedIndex = (count == 0) ? -1 : Mathf.Clamp(index, 0, count - 1);
        }

        public void ResetPosition()
        {
            // Keys are tested with else-if in the order Left, Right, Up, Down, Enter, so only the
            // first matching key acts. Nothing happens while the application lacks focus or the
            // list is empty.
            if (!Application.isFocused)
            {
                return;
            }
            var items = this.GetCards();
            if (items.Count == 0)
            {
                return;
            }
            int width = this.GetColumnCount();
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                // A move that would leave the list is ignored: the selection stays where it is and
                // nothing is spoken. Announcements here interrupt and skip the lead-in.
                if (this.selectedIndex > 0)
                {
                    this.selectedIndex--;
                    this.ExecuteAnnouncements(true, false);
                    return;
                }
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (this.selectedIndex < items.Count - 1)
                {
                    this.selectedIndex++;
                    this.ExecuteAnnouncements(true, false);
                    return;
                }
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (this.selectedIndex - width >= 0)
                {
                    this.selectedIndex -= width;
                    this.ExecuteAnnouncements(true, false);
                    return;
                }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Down moves one row. When no card sits directly below in a partial last row, it
                // moves to the last card instead. Example: 10 cards, width 4, index 7: 7 + 4 = 11
                // is out of range, so the selection becomes 9.
                if (this.selectedIndex + width < items.Count)
                {
                    this.selectedIndex += width;
                    this.ExecuteAnnouncements(true, false);
                    return;
                }
                if (this.selectedIndex < items.Count - 1)
                {
                    this.selectedIndex = items.Count - 1;
                    this.ExecuteAnnouncements(true, false);
                    return;
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // The list is read again and bounds-checked here, because selectedIndex is only
                // clamped when it is set. A null entry is skipped rather than passed to perform.
                var current = this.GetCards();
                if (this.selectedIndex >= 0 && this.selectedIndex < current.Count && current[this.selectedIndex] != null)
                {
                    this.perform(current[this.selectedIndex]);
                }
                return;
            }
        }

        /// <summary>
        /// includeType carries the caller's interrupt flag into the first Speak call. With a
        /// lead-in, the fixed phrase is spoken first and the card text is queued after it without
        /// interrupting. The position is 1-based: index 0 of 12 cards is spoken as 1 of 12.
        /// </summary>
        private void ExecuteAnnouncements(bool includeType, bool selectedIsPreAnnounced)
        {
            var items = this.GetCards();
            if (this.selectedIndex < 0 || this.selectedIndex >= items.Count)
            {
                this.speech.Speak(StringTable.In(), includeType);
                return;
            }
            string name = CardTextFormatter.BuildCardDisplayText(items[this.selectedIndex]);
            if (selectedIsPreAnnounced)
            {
                this.speech.Speak(StringTable.IO(), includeType);
                this.speech.Speak(SpeechFormatter.FormatWithDescription(name, null, this.selectedIndex + 1, items.Count), false);
                return;
            }
            this.speech.Speak(SpeechFormatter.FormatWithDescription(name, null, this.selectedIndex + 1, items.Count), includeType);
        }
    }
}
