using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PokemonTCGLiveAccessibility.Speech;

namespace PokemonTCGLiveAccessibility.Navigation
{
    /// <summary>
    /// Drives arrow-key / tab navigation over a set of selectable UI elements. It selects the
    /// element in the game's own EventSystem and announces it, so focus and highlight stay in sync.
    /// </summary>
    internal sealed class KeyboardNavigator : INavSection
    {
        public delegate string LabelResolver(Selectable s);

        private readonly List<Selectable> _items = new List<Selectable>();
        private readonly SpeechEngine _speech;
        private LabelResolver _resolveLabel = DefaultLabel;
        private int _index = -1;
        // Reusable pointer/raycast-result buffers for the overlay-occlusion test, allocated once.
        private readonly PointerEventData _pointerData;
        private readonly List<RaycastResult> _raycastResults = new List<RaycastResult>(8);

        /// <summary>Whether Up/Down move between items.</summary>
        public bool AllowVertical { get; set; } = true;

        /// <summary>Whether Left/Right move between items within one row.</summary>
        public bool AllowHorizontal { get; set; }

        /// <summary>When set, Tab / Shift+Tab move forward / backward through the items.</summary>
        public bool AllowTab { get; set; }

        /// <summary>Invoked on Escape, or on Backspace when no text field is focused.</summary>
        public Action OnBack { get; set; }

        // In a visual grid, how many consecutive items share one row. Up/Down step by this so they
        // move to the item directly above/below. 1 (default) = a single plain list.
        public int Columns { get; private set; } = 1;

        // Last edit-field text heard by the per-character typing echo ('' once an item isn't an edit field).
        private string _echoPrev = string.Empty;
        private int _caretPrev = -1;
        private string _caretPrevText = string.Empty;
        private TMP_InputField _echoTmp;
        private InputField _echoLegacy;

        // A name for the section, spoken ahead of the item's label when the section is entered.
        // null/empty = no separate name.
        public string GroupName { get; set; }

        // For a group of mutually-exclusive checkboxes: Enter/Space tick the focused item
        // instead of flipping it, so the active choice can't be unticked.
        public bool RadioToggleMode { get; set; }

        public KeyboardNavigator(SpeechEngine speech)
        {
            _speech = speech;
            _pointerData = new PointerEventData(EventSystem.current);
        }

        /// <summary>Index of the focused item, or -1 when none has been focused yet.</summary>
        public int Index => _index;

        /// <summary>Number of items in the current section.</summary>
        public int Count => _items.Count;

        /// <summary>Focused item, or <c>null</c> when none has been focused yet.</summary>
        public Selectable Current => (_index >= 0 && _index < _items.Count) ? _items[_index] : null;

        /// <summary>True when the focused cursor is on the topmost row (grid mode: row containing 0..Columns-1).</summary>
        public bool IsAtTopRow => _index >= 0 && _index < Columns;

        /// <summary>True when the focused cursor is on the bottom row (grid mode: the row containing Count-1).</summary>
        public bool IsAtBottomRow
        {
            get
            {
                if (_items.Count == 0 || _index < 0) return false;
                // Start index of the last row. Example: 7 items in 3 columns gives ((7-1)/3)*3 =
                // 6, so only index 6 counts as the bottom row.
                int bottomRowStart = ((_items.Count - 1) / Columns) * Columns;
                return _index >= bottomRowStart;
            }
        }

        /// <summary>
        /// Column of the cursor inside its row, or -1 before any item has been focused. With 3
        /// columns, index 4 is column 1.
        /// </summary>
        public int CurrentColumn => _index >= 0 ? _index % Columns : -1;

        public IReadOnlyList<Selectable> Items => _items;

        /// <summary>
        /// Focus exactly item <paramref name="i"/>, with the standard say/select/wire pipeline. No-op for
        /// an out-of-range index. Used by sections that pick a specific member by their own rule
        /// rather than by <see cref="FocusFirst"/>'s first-active or <see cref="FocusFirstRow"/>'s column.
        /// </summary>
        public void FocusIndex(int i, bool announce = true, bool interrupt = true)
        {
            if (i < 0 || i >= _items.Count) return;
            SetIndex(i, announce, interrupt, announceGroup: false);
        }

        /// <summary>
        /// Spatial directional move: picks the nearest item in direction (dx, dy) by world-space
        /// center position (dy=+1 is above, dy=-1 below). Focuses the first item when none is focused.
        /// Returns true if it moved; false if there was no candidate in that direction.
        /// </summary>
        public bool TrySpatialMove(int dx, int dy, bool announce = true)
        {
            if (_index < 0 || _index >= _items.Count) { FocusFirst(announce); return _index >= 0; }
            int picked = SpatialPick(_items, _index, dx, dy);
            if (picked < 0) return false;
            SetIndex(picked, announce);
            return true;
        }

        // Pure spatial search over a Selectable list: pick the nearest item whose center lies in
        // direction (dx,dy) from the current, scoring axis distance PLUS a lateral penalty so, e.g., "down"
        // prefers the item directly below over one further down that's also off to the side. Returns -1 if
        // nothing lies that way.
        private static int SpatialPick(IReadOnlyList<Selectable> items, int cur, float dx, float dy)
        {
            if (cur < 0 || cur >= items.Count || items[cur] == null) return -1;
            Vector2 c = WorldCenter(items[cur]);
            int best = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < items.Count; i++)
            {
                if (i == cur || items[i] == null || !items[i].isActiveAndEnabled) continue;
                Vector2 p = WorldCenter(items[i]);
                float ax = p.x - c.x, ay = p.y - c.y;
                // Projection onto the move direction. With dx=0, dy=-1 (down), an item 40 units
                // below gives axisDist 40, and an item above gives a negative value and is
                // skipped.
                float axisDist = ax * dx + ay * dy;          // distance along the move direction (>0)
                // Items within 2 units along the axis count as level with the current one. Without
                // this a neighbour on the same row could win an up/down move.
                if (axisDist <= 2f) continue;                // not meaningfully in that direction
                // Magnitude of the 2D cross product, which is the distance off the move axis.
                // Example: moving down, an item 30 to the right has lateral 30.
                float lateral = Mathf.Abs(ax * dy - ay * dx); // drift sideways (perp to the move axis)
                // Example: moving down, an item 40 below and 30 aside scores 40 + 75 = 115, and
                // one 100 straight below scores 100, so the straight one wins.
                float score = axisDist + lateral * 2.5f;      // favour the dominant direction; penalise sideways
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        // World-space center of a Selectable. If the item is a RectTransform, use the world-corners midpoint;
        // otherwise fall back to the transform position.
        public static Vector2 WorldCenter(Selectable s)
        {
            RectTransform r = s.transform as RectTransform;
            if (r != null)
            {
                var corners = new Vector3[4];
                r.GetWorldCorners(corners);
                // Corner 0 is bottom-left and corner 2 is top-right, so their midpoint is the
                // rect's centre whatever its pivot.
                return ((corners[0] + corners[2]) * 0.5f);
            }
            var p = s.transform.position;
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// Replaces the navigable item list. Optionally supply a custom label resolver for
        /// sections whose items are textless images or icons.
        /// </summary>
        public void SetItems(IEnumerable<Selectable> items, LabelResolver resolver = null)
        {
            // Detach the text echo before the list changes, so a field that is no longer listed
            // stops speaking its edits.
            UnwireEcho();
            _items.Clear();
            // Nulls are dropped here, so every index holds a Selectable at the time it is set,
            // though Unity objects can still be destroyed later.
            foreach (var s in items) if (s != null) _items.Add(s);
            _resolveLabel = resolver ?? DefaultLabel;
            // Any remembered cursor is discarded, so FocusFirstRow and FocusLastRow start fresh
            // after a new list is set.
            _index = -1;
            // Axis and column detection run only for two or more items. A lone item keeps whatever
            // AllowVertical and AllowHorizontal were before.
            if (_items.Count > 1)
            {
                var (av, ah) = DetectAxes(_items);
                AllowVertical   = av;
                AllowHorizontal = ah;
                // Columns replaces the axis flags' layout only for grid stepping. A single
                // vertical list still comes out as 1 because each item sits on its own row.
                Columns = DetectColumns(_items);
            }
            else Columns = 1;
        }

        /// <summary>
        /// Forces the section into single-column vertical-only mode (one item per row).
        /// Must be called AFTER SetItems.
        /// </summary>
        public void ForceFlatVertical()
        {
            // Overrides what SetItems detected. Calling it before SetItems would be undone by the
            // next detection.
            Columns = 1;
            AllowVertical   = true;
            AllowHorizontal = false;
        }

        /// <summary>
        /// Forces the section into single-row horizontal-only mode (all items in one row, walked
        /// with Left/Right; Up/Down are left to the caller). Must be called AFTER SetItems.
        /// </summary>
        public void ForceFlatHorizontal()
        {
            Columns = Mathf.Max(1, _items.Count);
            AllowVertical   = false;
            AllowHorizontal = true;
        }

        /// <summary>
        /// How many consecutive items share the first item's row. Items are expected in row-major
        /// order, so this count is the grid width: what Up/Down must step by to land on the
        /// item one row up/down. Returns at least 1.
        /// </summary>
        public static int DetectColumns(IReadOnlyList<Selectable> items)
        {
            // Assumes items[0] is non-null. The list built by SetItems guarantees that, but other
            // callers must as well.
            if (items.Count <= 1) return 1;
            float firstY = items[0].transform.position.y;
            float tol = 1f;
            var rt = items[0].transform as RectTransform;
            if (rt != null)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                // Corner 1 is top-left and corner 0 is bottom-left, so this is half the item
                // height. Example: a row 60 tall gives a band of ±30 around the first item's y.
                tol = Mathf.Max(1f, Mathf.Abs(c[1].y - c[0].y) * 0.5f); // half the row height = one row band
            }
            int columns = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] == null) continue;
                // Counting stops at the first item off the first row. The count is the grid width
                // only if items are ordered row by row.
                if (Mathf.Abs(items[i].transform.position.y - firstY) > tol) break;
                columns++;
            }
            return Mathf.Max(1, columns);
        }

        // Works out which directions a section's items span:
        //  - single-column vertical list: spread on y -> up/down only
        //  - single-row horizontal group: spread on x -> left/right only
        public static (bool vertical, bool horizontal) DetectAxes(IReadOnlyList<Selectable> items)
        {
            // A list of zero or one item is treated as a plain vertical list.
            if (items.Count <= 1) return (true, false);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var s in items)
            {
                if (s == null) continue;
                var p = s.transform.position;
                if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y; if (p.y > maxY) maxY = p.y;
            }
            float spanX = maxX - minX, spanY = maxY - minY;
            // The 1.5 ratio needs a clear dominance. Example: spans of 300 by 100 give horizontal
            // only, and 120 by 100 gives both.
            if (spanX > spanY * 1.5f) return (false, true);   // mostly horizontal spread
            if (spanY > spanX * 1.5f) return (true, false);   // mostly vertical spread
            return (true, true);                              // grid (or too few distinct items): both
        }

        /// <summary>Focus the first item, or no-op if the section is empty.</summary>
        public void FocusFirst(bool announce = true, bool interruptPrior = true)
        {
            if (_items.Count == 0) return;
            // Skip any item currently inactive so the cursor lands on a real, active button.
            for (int i = 0; i < _items.Count; i++)
                if (IsActiveInHierarchy(_items[i])) { SetIndex(i, announce, interruptPrior, announceGroup: true); return; }
        }

        /// <summary>
        /// Focuses an item on the top row. With preferred column -1 this lands on the first item;
        /// otherwise on the given column, clamped if the row is short. If the remembered cursor is
        /// still valid, focus resumes there instead.
        /// </summary>
        public void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            if (_items.Count == 0) return;
            // A still-active earlier cursor wins over preferredColumn, so re-entering a section
            // lands where the user left it.
            if (RestoreRemembered(announce, interruptPrior)) return;

            // The top row ends at Columns-1, or earlier when there are fewer items than columns.
            int rowEnd = Mathf.Min(Columns - 1, _items.Count - 1);
            int target = (preferredColumn < 0) ? 0 : Mathf.Min(preferredColumn, rowEnd);
            if (IsActiveInHierarchy(_items[target])) { SetIndex(target, announce, interruptPrior, announceGroup: true); return; }
            // If the preferred item is inactive, the first active item on the row is used. If none
            // is active, focus does not change.
            for (int i = 0; i <= rowEnd; i++)
                if (IsActiveInHierarchy(_items[i])) { SetIndex(i, announce, interruptPrior, announceGroup: true); return; }
        }

        /// <summary>
        /// Same as <see cref="FocusFirstRow"/> but lands on the BOTTOM row (the last Columns-wide band).
        /// `preferredColumn = -1` lands on the row's first item; `preferredColumn &gt;= 0` lands on the
        /// same column inside the bottom row, clamped if the row is short.
        ///
        /// Also honours RestoreRemembered.
        /// </summary>
        public void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true)
        {
            if (_items.Count == 0) return;
            if (RestoreRemembered(announce, interruptPrior)) return;

            // Example: 8 items in 3 columns gives bottomStart 6 and bottomEnd 7, so
            // preferredColumn 2 clamps to index 7.
            int bottomStart = ((_items.Count - 1) / Columns) * Columns;
            int bottomEnd = Mathf.Min(bottomStart + Columns - 1, _items.Count - 1);
            int target = (preferredColumn < 0)
                ? bottomStart
                : Mathf.Min(bottomStart + preferredColumn, bottomEnd);
            if (IsActiveInHierarchy(_items[target])) { SetIndex(target, announce, interruptPrior, announceGroup: true); return; }
            for (int i = bottomStart; i <= bottomEnd; i++)
                if (IsActiveInHierarchy(_items[i])) { SetIndex(i, announce, interruptPrior, announceGroup: true); return; }
        }

        // Restore the remembered cursor when it is still valid. Returns true if restored
        // (the caller is done).
        private bool RestoreRemembered(bool announce, bool interruptPrior)
        {
            if (_index >= 0 && _index < _items.Count && IsActiveInHierarchy(_items[_index]))
            {
                // Re-running SetIndex re-selects the item and rewires the text echo, and it can
                // announce the group name again.
                SetIndex(_index, announce, interruptPrior, announceGroup: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-selects the focused item (and optionally re-announces it) if it is still active;
        /// otherwise focuses the first item.
        /// </summary>
        public void RefocusCurrent(bool announce = true, bool interrupt = true)
        {
            if (_index >= 0 && _index < _items.Count && IsActiveInHierarchy(_items[_index]))
            {
                // Select only; the echo stays wired from the earlier SetIndex, so the typing state
                // is not reset.
                _items[_index].Select();
                if (announce) Speak(interrupt);
            }
            else FocusFirst(announce);
        }

        /// <summary>Move forward through items (e.g. Tab).</summary>
        public void MoveNext() => MoveBy(+1);

        /// <summary>Move backward through items (e.g. Shift+Tab).</summary>
        public void MovePrev() => MoveBy(-1);

        /// <summary>
        /// Activates the focused item. Returns false if the item is inactive or not interactable.
        /// A <see cref="Toggle"/> is flipped only by Space (Enter returns false) and its new state is
        /// spoken; in <see cref="RadioToggleMode"/> both keys tick it. A Button's onClick is invoked
        /// silently; anything else receives a submit event.
        /// </summary>
        public bool Activate(bool isSpaceKey = false)
        {
            var target = Current;
            if (!IsUsable(target)) return false;
            if (target is Toggle tg)
            {
                if (RadioToggleMode)
                {
                    // Mutually-exclusive group: selecting ticks it and announces it. Never toggles off.
                    if (!tg.isOn) tg.isOn = true;
                    Speak(interrupt: true);
                    return true;
                }
                // Returning false lets the caller treat Enter on a checkbox as unhandled.
                if (!isSpaceKey) return false; // Enter/Return does not flip checkbox state
                tg.isOn = !tg.isOn; // Space flips the checkbox
                // The new state is spoken directly instead of the full label, so Space gives a
                // short reply.
                _speech.Say(tg.isOn ? "checked" : "unchecked", true);
                return true;
            }
            if (target is Button) ((Button)target).onClick?.Invoke(); // SELECT silently; see summary.
            else ExecuteEvents.Execute(target.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            return true;
        }

        /// <summary>
        /// Poll key events and move focus accordingly. Call once per frame.
        /// </summary>
        public void Tick()
        {
            // Ignore keys while the game window is in the background.
            if (!Application.isFocused) return;
            // Escape always goes back; Backspace only when no text field is focused.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTextInputFocused()))
            {
                OnBack?.Invoke();
                return;
            }
            if (_items.Count == 0) return;
            // Captured once so all arrow, Enter and Space checks in this frame agree, even if a
            // move changes focus.
            bool onTextField = CurrentIsTextField;
            // The caret is polled each frame before any move, so arrow keys in the field still
            // give character echo.
            if (onTextField) PollCaretEcho();
            if (AllowTab && Input.GetKeyDown(KeyCode.Tab))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    MovePrev();
                    return;
                }
                MoveNext();
                return;
            }
            // Arrow keys belong to a focused text field (caret movement), so they only navigate elsewhere.
            if (!onTextField && AllowVertical && Input.GetKeyDown(KeyCode.DownArrow))
            {
                MoveVerticalInGrid(+1);
                return;
            }
            if (!onTextField && AllowVertical && Input.GetKeyDown(KeyCode.UpArrow))
            { 
                MoveVerticalInGrid(-1);
                return;
            }
            if (!onTextField && AllowHorizontal && Input.GetKeyDown(KeyCode.RightArrow))
            {
                MoveBy(+1, true);
                return;
            }
            if (!onTextField && AllowHorizontal && Input.GetKeyDown(KeyCode.LeftArrow))
            {
                MoveBy(-1, true);
                return;
            }
            // Enter confirmation for non-text-field items; in a text field Enter belongs to the field.
            if (!onTextField && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                Activate();
                return;
            }
            if (!onTextField && Input.GetKeyDown(KeyCode.Space)) Activate(isSpaceKey: true);
        }

        /// <summary>True when the focused item is an edit field.</summary>
        public bool CurrentIsTextField => IsTextField(Current);

        // Up/Down step by the row width (Columns) so the cursor goes to the item directly
        // above/below in the visual grid instead of walking the list order.
        private void MoveVerticalInGrid(int direction)
        {
            // Columns is always at least 1 from DetectColumns, and this guard also covers a bad
            // value.
            if (_items.Count == 0 || Columns <= 0) return;
            if (_index < 0) { FocusFirst(); return; }

            int currentRow = _index / Columns;
            int currentCol = _index % Columns;
            int nextRow = currentRow + direction;
            // Moves off the top or bottom edge are ignored rather than wrapping. IsAtTopRow and
            // IsAtBottomRow let callers detect this.
            if (nextRow < 0) return; // never wrap
            int rowStart = nextRow * Columns;
            if (rowStart >= _items.Count) return;
            int rowEnd = Mathf.Min(rowStart + Columns - 1, _items.Count - 1);
            // A short last row clamps the column. Example: 7 items in 3 columns, moving down from
            // index 5 lands on 6.
            int target = Mathf.Min(rowStart + currentCol, rowEnd);
            // When clamping lands back on the cursor there is nothing to move to, which avoids an
            // announce with no movement.
            if (target == _index) return;
            // Skip inactive items, scanning back towards the row start from the target column.
            for (int i = target; i >= rowStart && i <= rowEnd; i--)
                if (IsNavigable(_items[i])) { SetIndex(i); return; }
        }

        // Moves the selection one step along the flat list, skipping inactive items and never wrapping.
        // With sameRowOnly (horizontal), it stops at the row edge rather than moving onto the next row.
        private void MoveBy(int delta, bool sameRowOnly = false)
        {
            if (_items.Count == 0) return;
            // With no cursor, Tab forward starts at item 0 and backward starts at the last item.
            int start = _index < 0 ? (delta > 0 ? 0 : _items.Count - 1) : _index;
            // -1 turns off the same-row check when nothing is focused yet.
            int currentRow = _index < 0 ? -1 : _index / Columns;
            for (int i = (_index < 0 ? start : _index + delta); i >= 0 && i < _items.Count; i += delta)
            {
                // Leaving the row ends the search instead of skipping past, so Left/Right stop at
                // the row edge.
                if (sameRowOnly && currentRow >= 0 && (i / Columns) != currentRow) return;
                if (IsNavigable(_items[i])) { SetIndex(i); return; } // skip inactive items, never wrap onto one
            }
        }

        private void SetIndex(int i, bool announce = true, bool interrupt = true, bool announceGroup = false)
        {
            // Unwire before moving, so the old field's listener cannot echo text against the new
            // field's baseline.
            UnwireEcho();
            _index = i;
            var s = _items[_index];
            if (s != null)
            {
                s.Select();
                // Input fields are opened for typing as soon as they are focused, so no extra key
                // is needed to start editing.
                ActivateIfInputField(s);
                WireEcho(s);
            }
            if (!announce) return;
            // Entering a labelled section: speak its name ahead of the item, as its own utterance,
            // then queue the item behind it. Otherwise just the item.
            if (announceGroup && !string.IsNullOrEmpty(GroupName)) { _speech.Say(GroupName, interrupt); Speak(false); }
            else Speak(interrupt);
        }

        // True when s exists and is active and enabled in the hierarchy.
        private static bool IsActiveInHierarchy(Selectable s) => s != null && s.isActiveAndEnabled;
        private bool IsNavigable(Selectable s) => IsActiveInHierarchy(s);
        private bool IsUsable(Selectable s) => IsNavigable(s) && s.interactable;

        private static void ActivateIfInputField(Selectable s)
        {
            if (s is TMP_InputField tmp) { tmp.ActivateInputField(); return; }
            if (s is InputField legacy) legacy.ActivateInputField();
        }

        // Echoes what a keyboard action did in an edit field: the character(s) inserted,
        // or what was deleted (the change event passes the new full value - we diff it).
        private void WireEcho(Selectable s)
        {
            if (s is TMP_InputField tmp) { _echoTmp = tmp; _echoPrev = tmp.text ?? string.Empty; tmp.onValueChanged.AddListener(OnEchoChanged); }
            else if (s is InputField legacy) { _echoLegacy = legacy; _echoPrev = legacy.text ?? string.Empty; legacy.onValueChanged.AddListener(OnEchoChanged); }
            // The caret baseline is reset to -1, so the first caret poll only syncs and does not
            // speak a move.
            _caretPrev = -1; _caretPrevText = _echoPrev;
        }

        private void UnwireEcho()
        {
            if (_echoTmp != null) { _echoTmp.onValueChanged.RemoveListener(OnEchoChanged); _echoTmp = null; }
            if (_echoLegacy != null) { _echoLegacy.onValueChanged.RemoveListener(OnEchoChanged); _echoLegacy = null; }
            // Clearing _echoPrev keeps a later field's first change from being diffed against
            // another field's text.
            _echoPrev = string.Empty;
            _caretPrev = -1; _caretPrevText = string.Empty;
        }

        private void OnEchoChanged(string newText)
        {
            newText = newText ?? string.Empty;
            // A pure append or pure truncation is spoken as the exact text added or removed.
            if (newText.Length > _echoPrev.Length && newText.StartsWith(_echoPrev))
                _speech.Say(EchoText(newText.Substring(_echoPrev.Length)), true);           // inserted
            else if (newText.Length < _echoPrev.Length && _echoPrev.StartsWith(newText))
                _speech.Say(EchoText(_echoPrev.Substring(newText.Length)) + " deleted", true); // removed
            else if (newText.Length != _echoPrev.Length)
                _speech.Say(newText.Length > _echoPrev.Length ? "inserted" : "deleted", true); // replaced wholesale
            _echoPrev = newText;
        }

        // Echoes the character the caret moved over when focus is in an edit field. Typed characters
        // come through OnEchoChanged, and unchanged caret state stays silent.
        private void PollCaretEcho()
        {
            var t = GetTextAndCaret();
            string txt = t.text; int caret = t.caret;
            if (caret < 0) return;
            // Caret motion that comes with a text change is ignored here, since OnEchoChanged
            // already spoke the edit.
            if (txt != _caretPrevText) { _caretPrevText = txt; _caretPrev = caret; return; } // text changed (edit) -> re-sync, silent
            if (_caretPrev >= 0 && caret != _caretPrev)
            {
                // A one-step move speaks the character between the old and new caret positions;
                // a larger jump speaks the character at the new caret, or "start"/"end".
                int landed = Mathf.Min(caret, _caretPrev);
                if (Mathf.Abs(caret - _caretPrev) == 1 && landed >= 0 && landed < txt.Length)
                    _speech.Say(EchoText(txt[landed].ToString()), true);
                else if (caret >= 0 && caret < txt.Length)
                    _speech.Say(EchoText(txt[caret].ToString()), true);
                else
                    _speech.Say(caret >= txt.Length ? "end" : "start", true);
            }
            _caretPrev = caret; _caretPrevText = txt;
        }

        private (string text, int caret) GetTextAndCaret()
        {
            if (_echoTmp != null) return (_echoTmp.text ?? string.Empty, _echoTmp.caretPosition);
            if (_echoLegacy != null) return (_echoLegacy.text ?? string.Empty, _echoLegacy.caretPosition);
            return (string.Empty, -1);
        }
        /// <summary>
        /// Whitespace-only text is spoken as "space", and other text is trimmed around its edges.
        /// </summary>
        private static string EchoText(string s) => string.IsNullOrWhiteSpace(s) ? "space" : s.Trim();

        private static bool IsTextInputFocused()
        {
            var es = EventSystem.current;
            if (es == null) return false;
            var go = es.currentSelectedGameObject;
            if (go == null) return false;
            // This checks what the EventSystem has selected, which can differ from Current.
            // Backspace for OnBack is held back whenever any input field has selection.
            return go.GetComponent<InputField>() != null || go.GetComponent<TMP_InputField>() != null;
        }

        private bool IsBlockedByOverlay(Selectable s) => !IsRaycastReachable(s, _pointerData, _raycastResults);

        /// <summary>
        /// Public, instance-free version of the top-layer occlusion test: true when a raycast at the
        /// item's center hits the item (or a child of it) first, or when no test is possible.
        /// </summary>
        public static bool IsRaycastReachable(Selectable s)
        {
            var es = EventSystem.current;
            // With no EventSystem nothing can be tested, so the item counts as reachable.
            if (es == null) return true;
            return IsRaycastReachable(s, new PointerEventData(es), new List<RaycastResult>(8));
        }

        private static bool IsRaycastReachable(Selectable s, PointerEventData pointer, List<RaycastResult> results)
        {
            if (s == null) return false;
            var es = EventSystem.current;
            if (es == null) return true;

            var rt = s.transform as RectTransform;
            if (rt == null) return true;

            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 worldCenter = (corners[0] + corners[2]) * 0.5f;

            Camera cam = null;
            var canvas = s.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for WorldToScreenPoint. Other modes
            // use the canvas camera.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) cam = canvas.worldCamera;

            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(cam, worldCenter);
            pointer.position = screenPoint;
            results.Clear();
            es.RaycastAll(pointer, results);
            // An empty hit list means nothing blocks the point, so the item counts as reachable.
            if (results.Count == 0) return true;

            Transform expected = s.gameObject.transform;
            var topGO = results[0].gameObject;
            Transform t = topGO != null ? topGO.transform : null;
            // Walk up from the top hit. The item is reachable when that hit is the item itself or
            // one of its children.
            while (t != null)
            {
                if (t.gameObject == expected.gameObject) return true;
                t = t.parent;
            }
            return false;
        }

        private void Speak(bool interrupt)
        {
            var s = Current;
            if (s == null) return;
            string label = _resolveLabel(s);
            // Edit fields are spoken without a position.
            if (IsTextField(s)) { _speech.Say(label, interrupt: interrupt); return; }
            // Count only non-edit-field items and speak the position by the same rule.
            int real = 0, pos = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                if (IsTextField(_items[i])) continue;
                real++;
                // pos becomes the rank of the last non-field item at or before the cursor, so edit
                // fields are counted out of both the number and the total.
                if (i <= _index) pos = real;
            }
            _speech.Say(Announce.Item(label, null, pos, real), interrupt: interrupt);
        }

        // Edit-field predicate: TextMeshPro and legacy input fields.
        private static bool IsTextField(Selectable s) => s is TMP_InputField || s is InputField;

        /// <summary>Default label resolver: edit fields read their placeholder and value; other items
        /// use the known label, visible text or humanized GameObject name, plus toggle state and
        /// availability.</summary>
        public static string DefaultLabel(Selectable s)
        {
            if (s is TMP_InputField || s is InputField)
                return InputFieldLabel(s);
            string label = ResolveBaseLabel(s);
            var toggle = s as Toggle;
            if (toggle != null)
                label += ", " + (toggle.isOn ? "checked" : "unchecked");
            // Toggle state comes before availability, giving for example "Sound, checked,
            // unavailable".
            if (!s.interactable)
                label += ", unavailable";
            return label;
        }

        private static string InputFieldLabel(Selectable s)
        {
            string placeholder = null;
            string value = null;
            var tmp = s as TMP_InputField;
            if (tmp != null)
            {
                value = tmp.text;
                if (tmp.placeholder is TMP_Text tp) placeholder = tp.text;
            }
            else if (s is InputField legacy)
            {
                value = legacy.text;
                if (legacy.placeholder is Text lp) placeholder = lp.text;
            }
            string name = !string.IsNullOrWhiteSpace(placeholder)
                ? placeholder.Trim()
                : Humanize(s.gameObject.name);
            // An empty value is spoken as "blank", so the field's state is still heard.
            string v = string.IsNullOrWhiteSpace(value) ? "blank" : value.Trim();
            string label = name + ", " + v + ", edit field";
            if (!s.interactable) label += ", unavailable";
            return label;
        }

        // Known labels first, then visible child text, then the humanized GameObject name.
        public static string ResolveBaseLabel(Selectable s)
        {
            // Lookup order gives priority to known labels, then friendly name mappings, then
            // on-screen text, then the object name.
            string exact = Util.UiLabels.Describe(s);
            if (exact != null) return exact;

            string friendly = Util.UiLabels.Friendly(s.gameObject.name);
            if (friendly != null) return friendly;

            // A child with real visible text first.
            foreach (var c in s.GetComponentsInChildren<TMP_Text>(includeInactive: false))
                if (HasLetter(c.text)) return c.text;
            foreach (var t in s.GetComponentsInChildren<Text>(includeInactive: false))
                if (HasLetter(t.text)) return t.text;

            // Then any non-blank child text that isn't a counter like "3/6".
            foreach (var c in s.GetComponentsInChildren<TMP_Text>(includeInactive: false))
                if (IsLabelish(c.text)) return c.text.Trim();
            foreach (var t in s.GetComponentsInChildren<Text>(includeInactive: false))
                if (IsLabelish(t.text)) return t.text.Trim();

            return Humanize(s.gameObject.name);
        }

        // Text that names something: nonblank and not a counter pointer like "3/6".
        private static bool IsLabelish(string s)
            => !string.IsNullOrWhiteSpace(s) && s.Contains("/") == false;

        // Real text must contain letters. Some game labels are blank or glyph-only in-scene.
        private static bool HasLetter(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (char.IsLetter(c)) return true;
            return false;
        }

        // "BtnCheckDeckMulligan" -> "Check Deck Mulligan"; strips the button prefixes/suffixes and
        // splits camel case and underscores into words.
        private static string Humanize(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            name = StripPrefabSuffix(name);
            foreach (var prefix in PrefabPrefixes)
            {
                // The name must be longer than the prefix, so a name that is only "Btn" or
                // "Button" is left alone.
                if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(prefix.Length).TrimStart('_', ' ');
                    break;
                }
            }
            name = name.Replace('_', ' ');
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // A space goes before an uppercase letter only after a non-uppercase, non-space
                // letter, so runs like "OK" stay whole: "BtnOKNow" gives "OKNow".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && name[i - 1] != ' ')
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        // "Card_Use_Button" -> "Card_Use".
        private static string StripPrefabSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            foreach (var suffix in PrefabSuffixes)
            {
                // The first suffix that matches wins, so longer forms like "_Button" are listed
                // before "Button".
                if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - suffix.Length).TrimEnd('_', ' ');
            }
            return name;
        }

        /// <summary>
        /// Order matters: each longer, separator-led form comes before its bare form, so the
        /// separator is removed as well.
        /// </summary>
        private static readonly string[] PrefabSuffixes = { "_Button", " Button", "Button", "_Btn", " Btn", "Btn" };
        private static readonly string[] PrefabPrefixes = { "Btn_", "Button_", "Btn", "Button" };
    }
}
