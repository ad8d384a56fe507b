/*
 * Presents the buy-in screen as a section of at most two rows for a parent navigator: instructions
 * first, then Play. Resolve runs once in the constructor. It reaches the caption, pager buttons,
 * page pips, Play button and timer texts through non-public fields and object-name matches. Tick
 * polls the caption for page changes, moves rows on Up/Down, pages the carousel with Left/Right on
 * the instructions row, presses Play on Enter, and hands Escape or Backspace to the parent's
 * callback. The current row is mirrored in a static field so a new instance can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The Build and Battle buy-in screen as one navigable section: the instructions with their
    /// carousel pages, and the Play button with its entry fee. Tick polls the caption so page
    /// changes are spoken, and the countdown is read on entry.
    ///
    /// Escape backs out to the parent. Indices: 0 Instructions (if present), then Play.
    /// </summary>
    internal sealed class BnbPlaySection : INavSection
    {
        private readonly SpeechEngine _speech;
        private readonly Action _escapeToParent;

        /// <summary>
        /// Its presence decides whether the instructions row exists.
        /// </summary>
        private TMP_Text _caption;
        private Button _prev, _next, _play;
        private GameObject _buyInRoot;
        private TMP_Text _timerTitle, _timerValue;
        /// <summary>
        /// Starts empty so PageText and the log line work when the screen was not found.
        /// </summary>
        private Toggle[] _pips = Array.Empty<Toggle>();

        private int _index;
        /// <summary>
        /// Row count from Resolve: 0, 1 or 2.
        /// </summary>
        private int _rows;

        /// <summary>
        /// Last-visited row, kept across instances of the section. Reset when focus enters from
        /// the first row.
        /// </summary>
        private static int s_rememberedRow;
        /// <summary>
        /// The caption text last spoken; PollCaption speaks only when the screen's caption differs
        /// from it.
        /// </summary>
        private string _lastCaption = "";

        public int Index => _index;
        public int Count => _rows;
        /// <summary>
        /// With zero rows the index stays 0, so both IsAtTopRow and IsAtBottomRow are true.
        /// </summary>
        public bool IsAtTopRow => _index <= 0;
        public bool IsAtBottomRow => _index >= _rows - 1;
        public int CurrentColumn => 0;

        public BnbPlaySection(SpeechEngine speech, Action escapeToParent)
        {
            _speech = speech;
            _escapeToParent = escapeToParent;
            Resolve();
            // Restores the remembered row, clamped to the current rows. A remembered 1 becomes 0
            // when only one row exists.
            _index = _rows > 0 ? Mathf.Clamp(s_rememberedRow, 0, _rows - 1) : 0;
            // Seeded with the caption already showing, so the first Tick does not speak it again
            // as a page change.
            _lastCaption = _caption != null ? _caption.text?.Trim() ?? "" : "";
        }

        private void Resolve()
        {
            var hub = Object.FindAnyObjectByType<HUBBnBBuyInScreenController>();
            // With no buy-in controller the section has no rows and every reference stays null.
            if (hub == null) { _rows = 0; return; }

            // Each lookup is skipped when the one before it returned null, so a missing field
            // gives nulls instead of an exception.
            var screen = ReadField<Component>(hub, "buyInScreen");
            var carousel = screen != null ? ReadField<Component>(screen, "instructionCarousel") : null;
            _caption = carousel != null ? ReadField<TMP_Text>(carousel, "captionDisplay") : null;

            var buyIn = screen != null ? ReadField<Component>(screen, "eventBuyInButton") : null;
            _buyInRoot = buyIn != null ? buyIn.gameObject : null;
            _play = buyIn != null ? ReadField<Button>(buyIn, "button") : null;

            var timer = ReadField<Component>(hub, "timerDisplay");
            _timerTitle = timer != null ? ReadField<TMP_Text>(timer, "titleText") : null;
            _timerValue = timer != null ? ReadField<TMP_Text>(timer, "timeLeftText") : null;

            if (screen != null)
            {
                var allButtons = screen.GetComponentsInChildren<Button>(false);
                // Pagers and pips are matched by name substring among the objects active at this
                // moment; the first match in hierarchy order is used.
                _prev = allButtons.FirstOrDefault(b => b.gameObject.name.IndexOf("Prev", StringComparison.OrdinalIgnoreCase) >= 0);
                _next = allButtons.FirstOrDefault(b => b.gameObject.name.IndexOf("Next", StringComparison.OrdinalIgnoreCase) >= 0);
                _pips = screen.GetComponentsInChildren<Toggle>(false)
                    .Where(t => t.gameObject.name.IndexOf("Pip", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();
            }

            // Caption and Play present gives 2 rows, with instructions at 0 and Play at 1. Only
            // Play present gives 1 row, and row 0 is Play.
            _rows = (_caption != null ? 1 : 0) + (_play != null ? 1 : 0);
            Log.Info($"BnB section: caption={_caption != null}, play={_play != null}, prev={_prev != null}, next={_next != null}, pips={_pips.Length}");
        }

        private bool HasInstructions => _caption != null;

        private bool IsInstructionsRow(int i) => HasInstructions && i == 0;

        /// <summary>
        /// Play is the last row: the sole row, or row 1 after the instructions.
        /// </summary>
        private bool IsPlayRow(int i) => _play != null && i == _rows - 1 && (!HasInstructions || i == 1);

        // ---------- focus ----------

        public void FocusFirst(bool announce = true, bool interruptPrior = true)
        {
            // Start at the top.
            _index = 0;
            // Entering from the top resets the remembered row, so the next instance also starts at
            // the top.
            s_rememberedRow = 0;
            // Entry announcements include the countdown, unlike plain row changes.
            if (announce) AnnounceEntry(interruptPrior);
        }

        public void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            _index = 0;
            s_rememberedRow = 0;
            if (announce) AnnounceEntry(interruptPrior);
        }

        public void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            // Max keeps the index at 0 when there are no rows.
            _index = Math.Max(0, _rows - 1);
            s_rememberedRow = _index;
            if (announce) AnnounceRow(interruptPrior);
        }

        /// <summary>
        /// Nothing changes focus here, so announce=false does nothing.
        /// </summary>
        public void RefocusCurrent(bool announce = true, bool interrupt = true)
        {
            if (announce) AnnounceRow(interrupt);
        }

        // ---------- input ----------

        public void Tick()
        {
            if (!Application.isFocused) return;

            // Polling comes before the key checks, so a page turned by ChangePage on an earlier
            // frame is spoken on a later one.
            PollCaption();

            if (Input.GetKeyDown(KeyCode.DownArrow)) { Move(1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { Move(-1); return; }

            // On the instructions row, Left/Right page through the carousel.
            if (IsInstructionsRow(_index))
            {
                if (Input.GetKeyDown(KeyCode.RightArrow)) { ChangePage(_next); return; }
                if (Input.GetKeyDown(KeyCode.LeftArrow)) { ChangePage(_prev); return; }
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter on the instructions row reads it again instead of pressing anything.
                if (IsPlayRow(_index)) Press(_play);
                else AnnounceRow(interrupt: true);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
                _escapeToParent();
        }

        private void Move(int dir)
        {
            int next = _index + dir;
            // Movement stops at the first and last rows rather than wrapping, and nothing is
            // spoken there.
            if (next < 0 || next >= _rows) return;
            _index = next;
            s_rememberedRow = next;
            AnnounceRow(interrupt: true);
        }

        /// <summary>Press one of the carousel's own pagers.
        /// Speech follows from the next caption read.</summary>
        private void ChangePage(Button btn)
        {
            if (btn == null || !btn.isActiveAndEnabled || !btn.IsInteractable()) return;
            // Nothing is spoken here; the new caption is picked up by PollCaption on a later Tick.
            btn.onClick.Invoke();
        }

        /// <summary>
        /// Page-by-page narration: the caption and its page position change quietly without a focus
        /// change, so poll it and speak when it differs from what was last spoken.
        /// </summary>
        private void PollCaption()
        {
            // Caption changes are spoken only while the instructions row is focused.
            if (!IsInstructionsRow(_index) || _caption == null) return;
            string cap = _caption.text?.Trim() ?? "";
            // An empty caption, or one already spoken, is ignored and leaves _lastCaption
            // unchanged.
            if (string.IsNullOrEmpty(cap) || cap == _lastCaption) return;
            // Page-by-page: interrupts and skips the tail of the prior caption — by design.
            AnnounceInstructions(interrupt: true, withRole: false);
        }

        private void Press(Button btn)
        {
            // A hidden or non-interactable button is ignored silently.
            if (btn == null || !btn.isActiveAndEnabled || !btn.IsInteractable()) return;
            // Fires the button's own onClick handler.
            btn.onClick.Invoke();
        }

        // ---------- readout ----------

        private void AnnounceEntry(bool interrupt)
        {
            string timer = TimerText();
            if (!string.IsNullOrWhiteSpace(timer))
            {
                // The timer interrupts as requested, and the row is then queued after it rather
                // than cutting it off.
                _speech.Say(timer, interrupt: interrupt);
                AnnounceRow(interrupt: false);
                return;
            }
            AnnounceRow(interrupt);
        }

        private void AnnounceRow(bool interrupt)
        {
            if (IsInstructionsRow(_index)) { AnnounceInstructions(interrupt, withRole: true); return; }
            // Any other row is treated as Play. With zero rows this still runs and falls back to
            // saying "Play".
            AnnouncePlay(interrupt);
        }

        private void AnnounceInstructions(bool interrupt, bool withRole)
        {
            string cap = _caption != null ? _caption.text?.Trim() : null;
            // Recording the spoken caption stops PollCaption from repeating it.
            _lastCaption = cap ?? "";
            string page = PageText();

            var parts = new List<string>();
            if (withRole) parts.Add("Instructions");
            if (!string.IsNullOrWhiteSpace(page)) parts.Add(page);
            if (!string.IsNullOrWhiteSpace(cap)) parts.Add(cap);
            // For example, "Instructions, page 2 of 4" followed by the caption; page turns omit
            // the role word. "Instructions" alone is spoken when no part has text.
            _speech.Say(parts.Count > 0 ? string.Join(", ", parts) : "Instructions", interrupt: interrupt);
        }

        private void AnnouncePlay(bool interrupt)
        {
            // The button's own visible texts.
            string label = null;
            if (_buyInRoot != null)
            {
                // Collects the button's visible texts that contain a letter or digit, so a label
                // and its fee are read together, separated by a comma.
                var texts = _buyInRoot.GetComponentsInChildren<TMP_Text>(false)
                    .Where(t => t != null && t.gameObject.activeInHierarchy
                                && !string.IsNullOrWhiteSpace(t.text) && t.text.Any(char.IsLetterOrDigit))
                    .Select(t => t.text.Trim());
                label = string.Join(", ", texts);
            }
            if (string.IsNullOrWhiteSpace(label))
                label = _play != null ? KeyboardNavigator.ResolveBaseLabel(_play) : "Play";
            _speech.Say(label, interrupt: interrupt);
        }

        private string PageText()
        {
            if (_pips.Length == 0) return null;
            // The first pip that is on gives the page; with none on, page 1 is assumed. Four pips
            // with the third on reads "page 3 of 4".
            int idx = Array.FindIndex(_pips, t => t != null && t.isOn);
            if (idx < 0) idx = 0;
            return $"page {idx + 1} of {_pips.Length}";
        }

        /// <summary>
        /// The countdown's title and value, each only when its object is active and it has text.
        /// </summary>
        private string TimerText()
        {
            // A hidden or empty text yields null, so only the parts that are showing are joined.
            string title = _timerTitle != null && _timerTitle.gameObject.activeInHierarchy ? _timerTitle.text?.Trim() : null;
            string value = _timerValue != null && _timerValue.gameObject.activeInHierarchy ? _timerValue.text?.Trim() : null;
            var active = new[] { title, value }.Where(s => !string.IsNullOrWhiteSpace(s));
            return active.Any() ? string.Join(" ", active) : null;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks up the base types, because private fields declared on a base class are not
            // returned by GetField on the derived type.
            for (var t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
