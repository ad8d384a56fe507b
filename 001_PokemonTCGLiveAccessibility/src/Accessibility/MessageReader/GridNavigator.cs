using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Localization2;
using Accessibility;

namespace Accessibility.MessageReader
{
// A 2D grid of selectable menu widgets. It owns the selection cursor and walks it with the keyboard.
internal sealed class GridNavigator : IGridNavigator
{
	public delegate string LabelResolver(Selectable selectable);

	// Cache the description delegate in a one-time static holder.
	private static class ResolverCache
	{
		public static LabelResolver defaultResolver;
	}

	private readonly List<Selectable> items = new List<Selectable>();

	private readonly SpeechEngine speech;

	/// <summary>
	/// Every instance shares one cached delegate to DescribeSelectable, created on first use,
	/// rather than allocating a new one per navigator.
	/// </summary>
	private GridNavigator.LabelResolver labelResolver = GridNavigator.ResolverCache.defaultResolver ?? (GridNavigator.ResolverCache.defaultResolver = GridNavigator.DescribeSelectable);

	// Selection cursor. Index is -1 while nothing is selected.
	private int cursor = -1;

	// Reused buffers for the raycast used to test clickability.
	private readonly PointerEventData pointerData;

	private readonly List<RaycastResult> raycastResults = new List<RaycastResult>(8);

	// Live caret tracking for the focused text field. tmpField / legacyField hold the field (at most one is non-null).
	private TMP_InputField tmpField;
	private InputField legacyField;

	private string lastText = string.Empty;
	// Last announced caret position (-1 until the first read).
	private int lastCaret = -1;

	// Text for which lastCaret is valid. Compared by value; a change resets the caret baseline.
	private string caretText = string.Empty;

	public bool AllowVertical
	{
		get
		{
			return allowVertical;
		}
		set
		{
			allowVertical = value;
		}
	}

	public bool AllowHorizontal
	{
		get
		{
			return allowHorizontal;
		}
		set
		{
			allowHorizontal = value;
		}
	}

	private bool allowVertical = true;

	private bool allowHorizontal;

	private int columns = 1;

	public int Columns
	{
		// With horizontal-only navigation the whole list is one row. Left/Right then cross it end
		// to end, because StepInList's row check never fails.
		get
		{
			if (this.AllowHorizontal && !this.AllowVertical)
			{
				return Mathf.Max(1, this.items.Count);
			}
			// With vertical-only navigation every widget is its own row, so Up/Down reach each one
			// in list order.
			if (this.AllowVertical && !this.AllowHorizontal)
			{
				return 1;
			}
			return Mathf.Max(1, this.columns);
		}
	}

	// When set, Tab and Shift+Tab walk the whole grid in list order.
	public bool AllowTab
	{
		get
		{
			return allowTab;
		}
		set
		{
			allowTab = value;
		}
	}

	private bool allowTab;

	// Radio toggle mode. When on, Space or Enter over a Toggle latches it on instead of toggling it.
	public bool RadioToggleMode
	{
		get
		{
			return radioToggleMode;
		}
		set
		{
			radioToggleMode = value;
		}
	}

	private bool radioToggleMode;

	// Raised by Escape, or by Backspace outside a text field. Null has no effect.
	public Action OnBack
	{
		get
		{
			return onBack;
		}
		set
		{
			onBack = value;
		}
	}

	private Action onBack;

	// Spoken before the item when focus enters this grid.
	public string GroupName
	{
		get
		{
			return groupName;
		}
		set
		{
			groupName = value;
		}
	}

	private string groupName;

	public GridNavigator(SpeechEngine speech)
	{
		this.speech = speech;
		// The pointer data is bound to the event system current at construction. IsHitByRaycast
		// still queries whichever event system is current at call time.
		this.pointerData = new PointerEventData(EventSystem.current);
	}

	// Index of the current selection within the list, or -1 when nothing is selected.
	public int Index
	{
		get
		{
			return this.cursor;
		}
	}

	// Number of widgets currently in the grid.
	public int Count
	{
		get
		{
			return this.items.Count;
		}
	}

	// The selected widget, or null when there is none.
	public Selectable Current
	{
		get
		{
			if (this.cursor < 0 || this.cursor >= this.items.Count)
			{
				return null;
			}
			return this.items[this.cursor];
		}
	}

	// True when no live item lies in a row above the cursor; also true while nothing is selected.
	public bool IsAtTopRow
	{
		get
		{
			if (this.cursor < 0 || this.items.Count == 0)
			{
				return true;
			}
			return !this.HasLiveItemBeyondRow(-1);
		}
	}

	// True when no live item lies in a row below the cursor; also true while nothing is selected.
	public bool IsAtBottomRow
	{
		get
		{
			if (this.cursor < 0 || this.items.Count == 0)
			{
				return true;
			}
			return !this.HasLiveItemBeyondRow(1);
		}
	}

	// Whether any live item lies in a row strictly past the current one along the
	// stepping direction (positive = down the list, negative = up).
	private bool HasLiveItemBeyondRow(int direction)
	{
		int columnCount = this.Columns;
		if (columnCount <= 0)
		{
			return false;
		}
		int currentRow = this.cursor / columnCount;
		for (int i = 0; i < this.items.Count; i++)
		{
			int row = i / columnCount;
			if (((direction > 0) ? (row > currentRow) : (row < currentRow)) && this.IsNavigable(this.items[i]))
			{
				return true;
			}
		}
		return false;
	}

	// Column the selected widget occupies, or -1 when nothing is selected.
	public int CurrentColumn
	{
		get
		{
			if (this.cursor < 0)
			{
				return -1;
			}
			return this.cursor % this.Columns;
		}
	}

	// Widgets in list order, as a read-only view.
	public IReadOnlyList<Selectable> Items
	{
		get
		{
			return this.items;
		}
	}

	// Selects the widget at the given index. Out-of-range indices are ignored.
	public void SelectItemAt(int index, bool announce = true, bool interrupt = true)
	{
		if (index < 0 || index >= this.items.Count)
		{
			return;
		}
		this.Select(index, announce, interrupt, false);
	}

	// Moves the selection to the nearest widget in the direction (dx, dy). Returns false when none lies there,
	// leaving the selection untouched. When nothing is selected yet this selects the first live widget.
	public bool MoveBy(int dx, int dy, bool announce = true)
	{
		// With no valid selection the direction is ignored and the first live widget is taken; the
		// result is true only if one exists.
		if (this.cursor < 0 || this.cursor >= this.items.Count)
		{
			this.MoveHorizontal(announce, true);
			return this.cursor >= 0;
		}
		int target = GridNavigator.FindNearestInDirection(this.items, this.cursor, dx, dy);
		if (target < 0)
		{
			return false;
		}
		this.Select(target, announce, true, false);
		return true;
	}

	// Picks the nearest live widget from 'from' in the direction (dx, dy), penalising off-axis distance.
	// Returns -1 when no widget lies in that direction.
	private static int FindNearestInDirection(IReadOnlyList<Selectable> list, int from, float dx, float dy)
	{
		int result = -1;
		if (from < 0 || from >= list.Count || list[from] == null)
		{
			return result;
		}
		Vector2 origin = GetCenter(list[from]);
		float bestScore = float.MaxValue;
		for (int k = 0; k < list.Count; k++)
		{
			if (k != from && !(list[k] == null) && list[k].isActiveAndEnabled)
			{
				float offsetX = GetCenter(list[k]).x - origin.x;
				float offsetY = GetCenter(list[k]).y - origin.y;
				// Dot product with the direction. It assumes unit steps such as (1,0) or (0,-1);
				// larger dx/dy scale both terms and the 2-unit threshold along with them.
				float along = offsetX * dx + offsetY * dy;
				if (!(along <= 2f))
				{
					// Cross-product magnitude, i.e. the distance off the movement axis.
					float across = Mathf.Abs(offsetX * dy - offsetY * dx);
					float score = along + across * 2.5f;
					if (score < bestScore)
					{
						bestScore = score;
						result = k;
					}
				}
			}
		}
		return result;
	}

	// Centre of the widget's rect in world space, falling back to its transform position when there is no RectTransform.
	public static Vector2 GetCenter(Selectable selectable)
	{
		RectTransform rectTransform = selectable.transform as RectTransform;
		if (rectTransform != null)
		{
			Vector3[] corners = new Vector3[4];
			rectTransform.GetWorldCorners(corners);
			// World corners run bottom-left, top-left, top-right, bottom-right, so the midpoint of
			// corners 0 and 2 is the rect's centre. It works for rotated rects too.
			return (corners[0] + corners[2]) * 0.5f;
		}
		Vector3 position = selectable.transform.position;
		return new Vector2(position.x, position.y);
	}

	// Rebuilds the widget list and selects nothing. The movement axes and column count are inferred
	// from the layout. A null resolver falls back to the default description.
	public void SetItems(IEnumerable<Selectable> selectables, GridNavigator.LabelResolver resolver = null)
	{
		this.UnwatchTextField();
		this.items.Clear();
		foreach (Selectable selectable in selectables)
		{
			if (selectable != null)
			{
				this.items.Add(selectable);
			}
		}
		// A null resolver reinstates the default, so a custom resolver from an earlier call does
		// not carry over.
		this.labelResolver = resolver ?? GridNavigator.ResolverCache.defaultResolver ?? (GridNavigator.ResolverCache.defaultResolver = GridNavigator.DescribeSelectable);
		this.cursor = -1;
		// Axes and columns are inferred only for two or more items. With one or none the previous
		// axis flags are kept and the column count is reset to 1.
		if (this.items.Count > 1)
		{
			var (vertical, horizontal) = GridNavigator.DetectLayoutAxes(this.items);
			this.AllowVertical = vertical;
			this.AllowHorizontal = horizontal;
			this.columns = GridNavigator.CountColumns(this.items);
			return;
		}
		this.columns = 1;
	}

	// Up and Down walk the whole grid; Left and Right do nothing.
	public void UseVerticalNavigation()
	{
		this.AllowVertical = true;
		this.AllowHorizontal = false;
	}

	// The mirror of UseVerticalNavigation: Left and Right walk the grid while Up and Down do nothing.
	public void UseHorizontalNavigation()
	{
		this.AllowVertical = false;
		this.AllowHorizontal = true;
	}

	// Returns the column count for a list, i.e. how many widgets share the first widget's row.
	public static int CountColumns(IReadOnlyList<Selectable> list)
	{
		if (list.Count <= 1)
		{
			return 1;
		}
		float firstRowY = list[0].transform.position.y;
		float tolerance = 1f;
		RectTransform rectTransform = list[0].transform as RectTransform;
		if (rectTransform != null)
		{
			Vector3[] corners = new Vector3[4];
			rectTransform.GetWorldCorners(corners);
			tolerance = Mathf.Max(1f, Mathf.Abs(corners[1].y - corners[0].y) * 0.5f);
		}
		int count = 0;
		for (int i = 0; i < list.Count; i++)
		{
			if (!(list[i] == null))
			{
				// Breaking on the first off-row widget means the list must be in row-major order
				// for the count to hold.
				if (!(Mathf.Abs(list[i].transform.position.y - firstRowY) <= tolerance))
				{
					break;
				}
				count++;
			}
		}
		return Mathf.Max(1, count);
	}

	// Decides the movement axes (vertical, horizontal) from the spread of the widgets: a clearly wider
	// layout moves left and right only, a clearly taller one up and down only, otherwise both.
	public static ValueTuple<bool, bool> DetectLayoutAxes(IReadOnlyList<Selectable> items)
	{
		if (items.Count <= 1)
		{
			// Bounds start at MaxValue/MinValue. If every entry were null, the spreads would come
			// out as negative infinity and neither ratio test would pass, giving both axes.
			return new ValueTuple<bool, bool>(true, false);
		}
		float minX = float.MaxValue;
		float maxX = float.MinValue;
		float minY = float.MaxValue;
		float maxY = float.MinValue;
		foreach (Selectable selectable in items)
		{
			if (!(selectable == null))
			{
				Vector3 position = selectable.transform.position;
				if (position.x < minX)
				{
					minX = position.x;
				}
				if (position.x > maxX)
				{
					maxX = position.x;
				}
				if (position.y < minY)
				{
					minY = position.y;
				}
				if (position.y > maxY)
				{
					maxY = position.y;
				}
			}
		}
		float width = maxX - minX;
		float height = maxY - minY;
		if (width > height * 1.5f)
		{
			return new ValueTuple<bool, bool>(false, true);
		}
		if (height > width * 1.5f)
		{
			return new ValueTuple<bool, bool>(true, false);
		}
		return new ValueTuple<bool, bool>(true, true);
	}

	// Selects the first live widget.
	public void MoveHorizontal(bool announce = true, bool interrupt = true)
	{
		if (this.items.Count == 0)
		{
			return;
		}
		for (int i = 0; i < this.items.Count; i++)
		{
			if (GridNavigator.IsLive(this.items[i]))
			{
				this.Select(i, announce, interrupt, true);
				return;
			}
		}
	}

	// Focus entry on the first row. A selection that still stands is restored first. Otherwise the
	// requested column (-1 means the first), else any live widget on the first row, else any live widget.
	public void MoveToRow(int column = -1, bool announce = true, bool interrupt = true)
	{
		if (this.items.Count == 0)
		{
			return;
		}
		if (this.RestoreSelection(announce, interrupt))
		{
			return;
		}
		// Clamped so a first row shorter than Columns (fewer items than columns) never indexes
		// past the list.
		int lastInRow = Mathf.Min(this.Columns - 1, this.items.Count - 1);
		int target = ((column < 0) ? 0 : Mathf.Min(column, lastInRow));
		if (GridNavigator.IsLive(this.items[target]))
		{
			this.Select(target, announce, interrupt, true);
			return;
		}
		for (int j = 0; j <= lastInRow; j++)
		{
			if (GridNavigator.IsLive(this.items[j]))
			{
				this.Select(j, announce, interrupt, true);
				return;
			}
		}
		for (int k = 0; k < this.items.Count; k++)
		{
			if (GridNavigator.IsLive(this.items[k]))
			{
				this.Select(k, announce, interrupt, true);
				return;
			}
		}
	}

	// Restores a selection that still stands. A remembered widget that was meanwhile disabled does not count.
	private bool RestoreSelection(bool announce, bool interrupt)
	{
		// Restoring needs a cursor still in range and a live widget. A shorter list after
		// SetItems, or a disabled widget, falls through to the row search.
		if (this.cursor >= 0 && this.cursor < this.items.Count && GridNavigator.IsLive(this.items[this.cursor]))
		{
			this.Select(this.cursor, announce, interrupt, true);
			return true;
		}
		return false;
	}

	// Focus entry on the last row, with the same fallbacks as MoveToRow.
	public void MoveToColumn(int column = -1, bool announce = true, bool interrupt = true)
	{
		if (this.items.Count == 0)
		{
			return;
		}
		if (this.RestoreSelection(announce, interrupt))
		{
			return;
		}
		int lastRowStart = (this.items.Count - 1) / this.Columns * this.Columns;
		int lastRowEnd = Mathf.Min(lastRowStart + this.Columns - 1, this.items.Count - 1);
		int target = ((column < 0) ? lastRowStart : Mathf.Min(lastRowStart + column, lastRowEnd));
		if (GridNavigator.IsLive(this.items[target]))
		{
			this.Select(target, announce, interrupt, true);
			return;
		}
		for (int j = lastRowStart; j <= lastRowEnd; j++)
		{
			if (GridNavigator.IsLive(this.items[j]))
			{
				this.Select(j, announce, interrupt, true);
				return;
			}
		}
		for (int k = 0; k < this.items.Count; k++)
		{
			if (GridNavigator.IsLive(this.items[k]))
			{
				this.Select(k, announce, interrupt, true);
				return;
			}
		}
	}

	// Re-claims selection after something steered it elsewhere: re-selects the current widget if it is
	// still live, otherwise the first live widget.
	public void MoveVertical(bool announce = true, bool interrupt = true)
	{
		// The current widget is re-selected directly, bypassing Select, so the text-field watch
		// and its caret baseline are kept.
		if (this.cursor >= 0 && this.cursor < this.items.Count && GridNavigator.IsLive(this.items[this.cursor]))
		{
			this.items[this.cursor].Select();
			if (announce)
			{
				this.AnnounceCurrent(interrupt);
			}
			return;
		}
		this.MoveHorizontal(announce, true);
	}

	// Next live widget in list order.
	public void MoveDown()
	{
		this.StepInList(1, false);
	}

	// Previous live widget in list order.
	public void MoveUp()
	{
		this.StepInList(-1, false);
	}

	// Activates the current widget. A Toggle flips only on the Space route (true) unless RadioToggleMode
	// latches it on; a Button invokes onClick directly; anything else receives a submit event.
	// Returns whether the widget was activated.
	public bool SubmitCurrent(bool fromSpace = false)
	{
		Selectable selectable = this.Current;
		if (!this.CanActivate(selectable))
		{
			return false;
		}
		Toggle toggle = selectable as Toggle;
		if (toggle != null)
		{
			if (this.RadioToggleMode)
			{
				if (!toggle.isOn)
				{
					toggle.isOn = true;
				}
				this.AnnounceCurrent(true);
				return true;
			}
			// On the Enter route a plain toggle is not flipped and false is returned; only Space
			// flips it. RadioToggleMode never switches a toggle off, so it behaves like a radio
			// button.
			if (!fromSpace)
			{
				return false;
			}
			toggle.isOn = !toggle.isOn;
			this.speech.Speak(toggle.isOn ? StringTable.Px() : StringTable.PX(), true);
			return true;
		}
		Button button = selectable as Button;
		if (button != null)
		{
			// onClick is invoked directly rather than through the event system, so the button
			// reacts even when its object is not the event system's current selection.
			button.onClick?.Invoke();
			return true;
		}
		ExecuteEvents.Execute<ISubmitHandler>(selectable.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
		return true;
	}

	// Polls the keyboard and drives the grid.
	public void ResetPosition()
	{
		if (!Application.isFocused)
		{
			// Keys are ignored while the game window is unfocused, so keystrokes typed into
			// another application do not drive the menu.
			return;
		}
		// Back is checked before the empty-list check, so Escape still works on a grid with no
		// items. Backspace counts as Back only when no text field holds the event system's
		// selection, so deleting text never leaves the menu.
		if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !GridNavigator.IsTypingInTextField()))
		{
			this.OnBack?.Invoke();
			return;
		}
		if (this.items.Count == 0)
		{
			return;
		}
		// Focus is restored before the caret is read, so the caret position comes from an active
		// field.
		this.KeepTextFieldFocused();
		bool inTextField = this.CurrentIsTextField;
		if (inTextField)
		{
			this.AnnounceCaret();
		}
		if (this.AllowTab && Input.GetKeyDown(KeyCode.Tab))
		{
			if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			{
				this.MoveUp();
				return;
			}
			this.MoveDown();
			return;
		}
		// While a text field is current, the arrows, Enter and Space are left to the field for
		// caret movement and typing. Only Tab (when allowed) leaves it.
		if (!inTextField && this.AllowVertical && Input.GetKeyDown(KeyCode.DownArrow))
		{
			this.StepRow(1);
			return;
		}
		if (!inTextField && this.AllowVertical && Input.GetKeyDown(KeyCode.UpArrow))
		{
			this.StepRow(-1);
			return;
		}
		if (!inTextField && this.AllowHorizontal && Input.GetKeyDown(KeyCode.RightArrow))
		{
			this.StepInList(1, true);
			return;
		}
		if (!inTextField && this.AllowHorizontal && Input.GetKeyDown(KeyCode.LeftArrow))
		{
			this.StepInList(-1, true);
			return;
		}
		if (!inTextField && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
		{
			this.SubmitCurrent(false);
			return;
		}
		if (!inTextField && Input.GetKeyDown(KeyCode.Space))
		{
			this.SubmitCurrent(true);
		}
	}

	public bool CurrentIsTextField
	{
		get
		{
			return GridNavigator.IsTextField(this.Current);
		}
	}

	// Moves to the next row in the given direction that has a live widget, keeping the column where
	// possible and falling back to the nearest live widget to its left.
	private void StepRow(int delta)
	{
		if (this.items.Count == 0 || this.Columns <= 0)
		{
			return;
		}
		if (this.cursor < 0)
		{
			this.MoveHorizontal(true, true);
			return;
		}
		int currentRow = this.cursor / this.Columns;
		int column = this.cursor % this.Columns;
		for (int row = currentRow + delta; row >= 0; row += delta)
		{
			int rowStart = row * this.Columns;
			// Stepping down past the last row ends the search; stepping up stops when row goes
			// negative.
			if (rowStart >= this.items.Count)
			{
				return;
			}
			int rowEnd = Mathf.Min(rowStart + this.Columns - 1, this.items.Count - 1);
			for (int i = Mathf.Min(rowStart + column, rowEnd); i >= rowStart && i <= rowEnd; i--)
			{
				if (this.IsNavigable(this.items[i]))
				{
					// Reaching the cursor itself means no other live widget was found; it is not
					// re-selected or re-announced.
					if (i == this.cursor)
					{
						return;
					}
					this.Select(i, true, true, false);
					return;
				}
			}
		}
	}

	// Steps through the list to the next live widget in the given direction, optionally staying in the current row.
	private void StepInList(int delta, bool stayInRow = false)
	{
		if (this.items.Count == 0)
		{
			return;
		}
		// With no selection, a forward step starts at the first index and a backward step at the
		// last one. Otherwise it starts one past the cursor.
		int start = (this.cursor < 0) ? ((delta > 0) ? 0 : this.items.Count - 1) : this.cursor + delta;
		int row = (this.cursor < 0) ? -1 : this.cursor / this.Columns;
		for (int i = start; i >= 0 && i < this.items.Count; i += delta)
		{
			// In row-bound mode, the first index that leaves the cursor's row ends the step
			// without moving, so Left/Right never wrap to an adjacent row.
			if (stayInRow && row >= 0 && i / this.Columns != row)
			{
				return;
			}
			if (this.IsNavigable(this.items[i]))
			{
				this.Select(i, true, true, false);
				return;
			}
		}
	}

	// Moves the cursor to the given index, selects the widget, watches it if it is a text field and
	// optionally announces it, preceded by the group name on focus entry.
	private void Select(int index, bool announce, bool interrupt, bool enteringGroup)
	{
		// The previous field's listener must be removed before the cursor moves. Otherwise its
		// edits would keep being spoken as if it were still selected.
		this.UnwatchTextField();
		this.cursor = index;
		Selectable selectable = this.items[this.cursor];
		if (selectable != null)
		{
			selectable.Select();
			GridNavigator.ActivateTextField(selectable);
			this.WatchTextField(selectable);
		}
		if (!announce)
		{
			return;
		}
		// On focus entry the group name interrupts, and the item is then spoken without
		// interrupting so it queues behind the name rather than cutting it off.
		if (enteringGroup && !string.IsNullOrEmpty(this.GroupName))
		{
			this.speech.Speak(this.GroupName, interrupt);
			this.AnnounceCurrent(false);
			return;
		}
		this.AnnounceCurrent(interrupt);
	}

	private static bool IsLive(Selectable selectable)
	{
		return !(selectable == null) && selectable.isActiveAndEnabled;
	}

	private bool IsNavigable(Selectable selectable)
	{
		return GridNavigator.IsLive(selectable);
	}

	private bool CanActivate(Selectable selectable)
	{
		if (!this.IsNavigable(selectable))
		{
			return false;
		}
		return selectable.interactable;
	}

	// Activates a text field on selection so typing goes into it.
	private static void ActivateTextField(Selectable selectable)
	{
		TMP_InputField tmpInputField = selectable as TMP_InputField;
		if (tmpInputField != null)
		{
			tmpInputField.ActivateInputField();
			return;
		}
		InputField inputField = selectable as InputField;
		if (inputField != null)
		{
			inputField.ActivateInputField();
		}
	}

	// Keeps the current text field focused so typing goes into it.
	private void KeepTextFieldFocused()
	{
		Selectable selectable = this.Current;
		if (selectable == null || !selectable.IsInteractable())
		{
			return;
		}
		TMP_InputField tmpInputField = selectable as TMP_InputField;
		if (tmpInputField != null)
		{
			if (!tmpInputField.isFocused)
			{
				tmpInputField.Select();
				tmpInputField.ActivateInputField();
				return;
			}
		}
		else
		{
			InputField inputField = selectable as InputField;
			if (inputField != null && !inputField.isFocused)
			{
				inputField.Select();
				inputField.ActivateInputField();
			}
		}
	}

	// Watches a text field so its edits are spoken and its caret can be tracked.
	private void WatchTextField(Selectable selectable)
	{
		TMP_InputField tmpInputField = selectable as TMP_InputField;
		if (tmpInputField != null)
		{
			this.tmpField = tmpInputField;
			this.lastText = (tmpInputField.text ?? string.Empty);
			tmpInputField.onValueChanged.AddListener(new UnityAction<string>(this.OnTextChanged));
		}
		else
		{
			InputField inputField = selectable as InputField;
			if (inputField != null)
			{
				this.legacyField = inputField;
				this.lastText = (inputField.text ?? string.Empty);
				inputField.onValueChanged.AddListener(new UnityAction<string>(this.OnTextChanged));
			}
		}
		// The first caret read after watching starts a new baseline, so selecting a field does not
		// announce a caret move.
		this.lastCaret = -1;
		this.caretText = this.lastText;
	}

	// Dropping the listener keeps a field that is no longer selected from being announced.
	private void UnwatchTextField()
	{
		if (this.tmpField != null)
		{
			// A new delegate built from the same instance and method compares equal, so this
			// removes the listener added in WatchTextField.
			this.tmpField.onValueChanged.RemoveListener(new UnityAction<string>(this.OnTextChanged));
			this.tmpField = null;
		}
		if (this.legacyField != null)
		{
			this.legacyField.onValueChanged.RemoveListener(new UnityAction<string>(this.OnTextChanged));
			this.legacyField = null;
		}
		this.lastText = string.Empty;
		this.lastCaret = -1;
		this.caretText = string.Empty;
	}

	// Stops watching the current text field.
	public void Reset()
	{
		this.UnwatchTextField();
	}

	// Speaks what was typed or deleted.
	private void OnTextChanged(string text)
	{
		if (text == null)
		{
			text = string.Empty;
		}
		// Edits are diffed only by common prefix. "ab" to "abc" speaks "c". "abc" to "ab" speaks
		// "c" followed by the deletion word. Any other change of length, such as an edit mid-text
		// or a replacement, speaks a generic added or removed word instead. An equal-length
		// replacement speaks nothing.
		if (text.Length > this.lastText.Length && text.StartsWith(this.lastText))
		{
			this.speech.Speak(GridNavigator.SpeakableOrBlank(text.Substring(this.lastText.Length)), true);
		}
		else if (text.Length < this.lastText.Length && this.lastText.StartsWith(text))
		{
			this.speech.Speak(GridNavigator.SpeakableOrBlank(this.lastText.Substring(text.Length)) + StringTable.PY(), true);
		}
		else if (text.Length != this.lastText.Length)
		{
			this.speech.Speak((text.Length > this.lastText.Length) ? global::Localization2.StringTable.PZ() : global::Localization2.StringTable.Py(), true);
		}
		this.lastText = text;
	}

	// Speaks the character the caret moved over, or the edge it reached. A change of the text only
	// resets the baseline, so an edit is not announced twice.
	private void AnnounceCaret()
	{
		var (text, caret) = this.ReadTextField();
		if (caret < 0)
		{
			return;
		}
		if (text != this.caretText)
		{
			this.caretText = text;
			this.lastCaret = caret;
			return;
		}
		if (this.lastCaret >= 0 && caret != this.lastCaret)
		{
			// For a one-step move, the character between the old and new caret is spoken. Moving
			// from 3 to 2 or from 2 to 3 in "abcd" both speak text[2], "c". A longer jump speaks
			// the character now after the caret, or an end/start word when no character follows
			// it.
			int crossed = Mathf.Min(caret, this.lastCaret);
			if (Mathf.Abs(caret - this.lastCaret) == 1 && crossed >= 0 && crossed < text.Length)
			{
				this.speech.Speak(GridNavigator.SpeakableOrBlank(text[crossed].ToString()), true);
			}
			else if (caret >= 0 && caret < text.Length)
			{
				this.speech.Speak(GridNavigator.SpeakableOrBlank(text[caret].ToString()), true);
			}
			else
			{
				// Only reachable at the text end or with an empty text. The first word is spoken
				// at or past the end, the other otherwise.
				this.speech.Speak((caret >= text.Length) ? StringTable.pA() : StringTable.Pz(), true);
			}
		}
		this.lastCaret = caret;
		this.caretText = text;
	}

	// Text and caret position of the watched field, or an empty text and -1 when none is watched.
	private ValueTuple<string, int> ReadTextField()
	{
		if (this.tmpField != null)
		{
			return new ValueTuple<string, int>(this.tmpField.text ?? string.Empty, this.tmpField.caretPosition);
		}
		if (this.legacyField != null)
		{
			return new ValueTuple<string, int>(this.legacyField.text ?? string.Empty, this.legacyField.caretPosition);
		}
		return new ValueTuple<string, int>(string.Empty, -1);
	}

	// Trimmed text, or the spoken word for a blank when nothing is left.
	private static string SpeakableOrBlank(string text)
	{
		// Whitespace-only input, such as a typed space, is spoken as the blank word rather than as
		// silence.
		text = text.Trim();
		if (text.Length != 0)
		{
			return text;
		}
		return StringTable.pa();
	}

	private static bool IsTypingInTextField()
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem == null)
		{
			return false;
		}
		GameObject selected = eventSystem.currentSelectedGameObject;
		if (selected == null)
		{
			return false;
		}
		return ((selected.GetComponent<InputField>() != null) || (selected.GetComponent<TMP_InputField>() != null));
	}

	private bool IsCovered(Selectable selectable)
	{
		return !GridNavigator.IsHitByRaycast(selectable, this.pointerData, this.raycastResults);
	}

	// Whether a click at the centre of the widget's own rect would reach it.
	public static bool IsHitByPointer(Selectable selectable)
	{
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem == null)
		{
			return true;
		}
		return GridNavigator.IsHitByRaycast(selectable, new PointerEventData(eventSystem), new List<RaycastResult>(8));
	}

	// Raycasts at the widget's centre and checks whether the topmost hit is the widget or one of its children.
	private static bool IsHitByRaycast(Selectable selectable, PointerEventData pointer, List<RaycastResult> results)
	{
		if (selectable == null)
		{
			return false;
		}
		EventSystem eventSystem = EventSystem.current;
		if (eventSystem == null)
		{
			return true;
		}
		RectTransform rectTransform = selectable.transform as RectTransform;
		if (rectTransform == null)
		{
			return true;
		}
		Vector3[] corners = new Vector3[4];
		rectTransform.GetWorldCorners(corners);
		Vector3 center = (corners[0] + corners[2]) * 0.5f;
		Camera eventCamera = null;
		Canvas canvas = selectable.GetComponentInParent<Canvas>();
		// Screen-space overlay canvases need a null camera for WorldToScreenPoint; other render
		// modes use the canvas's world camera.
		if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
		{
			eventCamera = canvas.worldCamera;
		}
		pointer.position = RectTransformUtility.WorldToScreenPoint(eventCamera, center);
		results.Clear();
		eventSystem.RaycastAll(pointer, results);
		if (results.Count == 0)
		{
			return true;
		}
		GameObject hitObject = results[0].gameObject;
		for (Transform transform = ((hitObject != null) ? hitObject.transform : null); transform != null; transform = transform.parent)
		{
			if (transform.gameObject == selectable.gameObject)
			{
				return true;
			}
		}
		return false;
	}

	// Speaks the current widget; widgets other than text fields also get their position among the non-text widgets.
	private void AnnounceCurrent(bool interrupt)
	{
		Selectable selectable = this.Current;
		if (selectable == null)
		{
			return;
		}
		string label = this.labelResolver(selectable);
		if (GridNavigator.IsTextField(selectable))
		{
			this.speech.Speak(label, interrupt);
			return;
		}
		// Position is counted among non-text widgets only. Items [field, button, button] with the
		// cursor on index 2 read as 2 of 2. Text fields are spoken without a position.
		int total = 0;
		int position = 0;
		for (int i = 0; i < this.items.Count; i++)
		{
			if (!GridNavigator.IsTextField(this.items[i]))
			{
				total++;
				if (i <= this.cursor)
				{
					position = total;
				}
			}
		}
		this.speech.Speak(SpeechFormatter.FormatWithDescription(label, null, position, total), interrupt);
	}

	private static bool IsTextField(Selectable selectable)
	{
		return selectable is TMP_InputField || selectable is InputField;
	}

	// Describes a widget: its label, plus a toggle's state and whether it is unavailable.
	// Text fields are read as caption and value.
	public static string DescribeSelectable(Selectable selectable)
	{
		if (selectable is TMP_InputField || selectable is InputField)
		{
			return GridNavigator.DescribeTextField(selectable);
		}
		string description = GridNavigator.GetLabel(selectable);
		Toggle toggle = selectable as Toggle;
		if (toggle != null)
		{
			// A toggle that is on never gets the unavailable word, even when it is not
			// interactable. A toggle that is off does.
			description = description + StringTable.d() + (toggle.isOn ? StringTable.Px() : StringTable.PX());
			if (!toggle.isOn && !selectable.interactable)
			{
				description += StringTable.DV();
			}
		}
		else if (!selectable.interactable)
		{
			description += StringTable.DV();
		}
		return description;
	}

	// Reads a text field as its caption followed by its current value.
	// The placeholder supplies the caption where one exists, otherwise it is built from the object name.
	// An empty field is made explicit, and a non-interactable field says so.
	private static string DescribeTextField(Selectable selectable)
	{
		string caption = null;
		string value = null;
		TMP_InputField tmpInputField = selectable as TMP_InputField;
		if (tmpInputField != null)
		{
			value = tmpInputField.text;
			TMP_Text tmpPlaceholder = tmpInputField.placeholder as TMP_Text;
			if (tmpPlaceholder != null)
			{
				caption = tmpPlaceholder.text;
			}
		}
		else
		{
			InputField inputField = selectable as InputField;
			if (inputField != null)
			{
				value = inputField.text;
				Text placeholder = inputField.placeholder as Text;
				if (placeholder != null)
				{
					caption = placeholder.text;
				}
			}
		}
		// A blank placeholder falls back to the humanized object name, and a blank value to the
		// empty-field word. The value is trimmed before it is spoken.
		string spokenCaption = (!string.IsNullOrWhiteSpace(caption)) ? caption.Trim() : GridNavigator.Humanize(selectable.gameObject.name);
		string spokenValue = string.IsNullOrWhiteSpace(value) ? StringTable.iW() : value.Trim();
		string description = spokenCaption + StringTable.d() + spokenValue + StringTable.iw();
		if (!selectable.interactable)
		{
			description += StringTable.DV();
		}
		return description;
	}

	// Resolves a widget's spoken label: known descriptions and name lookups first, then child text
	// containing letters, then the button label, then any usable child text, falling back to its own name.
	public static string GetLabel(Selectable selectable)
	{
		string description = SelectableLabelResolver.GetSelectableDescription(selectable);
		if (description != null)
		{
			return description;
		}
		string lookedUpLabel = SelectableLabelResolver.LookupLabel(selectable.gameObject.name);
		if (lookedUpLabel != null)
		{
			return lookedUpLabel;
		}
		foreach (TMP_Text tmpText in selectable.GetComponentsInChildren<TMP_Text>(false))
		{
			if (GridNavigator.HasLetters(tmpText.text))
			{
				return tmpText.text;
			}
		}
		foreach (Text legacyText in selectable.GetComponentsInChildren<Text>(false))
		{
			if (GridNavigator.HasLetters(legacyText.text))
			{
				return legacyText.text;
			}
		}
		string buttonLabel = SelectableLabelResolver.GetButtonLabel(selectable);
		if (buttonLabel != null)
		{
			return buttonLabel;
		}
		foreach (TMP_Text tmpText in selectable.GetComponentsInChildren<TMP_Text>(false))
		{
			if (GridNavigator.IsUsableText(tmpText.text))
			{
				return tmpText.text.Trim();
			}
		}
		foreach (Text legacyText in selectable.GetComponentsInChildren<Text>(false))
		{
			if (GridNavigator.IsUsableText(legacyText.text))
			{
				return legacyText.text.Trim();
			}
		}
		return GridNavigator.Humanize(selectable.gameObject.name);
	}

	private static bool IsUsableText(string text)
	{
		// Text containing the excluded marker is never used as a label, even as a last resort
		// before the object name.
		return !string.IsNullOrWhiteSpace(text) && !text.Contains(global::Localization2.StringTable.EJ());
	}

	// A label with no letters in it is skipped on the first pass.
	private static bool HasLetters(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		for (int i = 0; i < text.Length; i++)
		{
			if (char.IsLetter(text[i]))
			{
				return true;
			}
		}
		return false;
	}

	// Turns an object name into a pronounceable label: drops a known suffix and prefix,
	// replaces underscores with spaces and splits camel case into words.
	private static string Humanize(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return name;
		}
		name = GridNavigator.StripSuffix(name);
		foreach (string prefix in GridNavigator.prefixes)
		{
			// Only the first matching prefix is removed, and never one that is the whole name, so
			// a name is never stripped to nothing.
			if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(prefix.Length).TrimStart(new char[] { '_', ' ' });
				break;
			}
		}
		name = name.Replace('_', ' ');
		global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder(name.Length + 4);
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			// A space goes before an upper-case letter that follows a non-upper-case, non-space
			// character. "bigRed" becomes "big Red", while a run of capitals such as "HPBar" stays
			// joined.
			if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && name[i - 1] != ' ')
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append(c);
		}
		return stringBuilder.ToString().Trim();
	}

	// Drops the first known suffix from an object name.
	private static string StripSuffix(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return name;
		}
		foreach (string suffix in GridNavigator.suffixes)
		{
			// The length check keeps a name equal to a suffix from becoming empty. Leftover
			// underscores or spaces at the join are trimmed.
			if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			{
				return name.Substring(0, name.Length - suffix.Length).TrimEnd(new char[] { '_', ' ' });
			}
		}
		return name;
	}

	private static readonly string[] suffixes = new string[]
	{
		StringTable.pB(),
		StringTable.pb(),
		StringTable.pC(),
		StringTable.pc(),
		StringTable.pD(),
		StringTable.pd()
	};

	private static readonly string[] prefixes = new string[]
	{
		StringTable.pE(),
		StringTable.pe(),
		StringTable.pd(),
		StringTable.pC()
	};
}
}
