/*
 * A hand-built two-row IGridNavigator for a buy-in screen. At construction it finds the screen
 * controller and pulls nested components and text labels out of fields by reflection, using field
 * names from StringTable. It also finds left and right buttons and option toggles by name
 * fragment. Row 0 is the instructions label when found, and the last row is the action button. Up
 * and Down move between them, Left and Right on the instructions row click the side buttons, Enter
 * presses the action or repeats the row, and Escape or Backspace calls the back callback.
 * ResetPosition polls Input.GetKeyDown, which reports a key only on the frame it goes down, so it
 * must run every frame.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;

namespace Accessibility2
{
    internal sealed class BuyInNavigator : IGridNavigator
    {
        private readonly SpeechEngine speech;
        /// <summary>
        /// Called directly on Escape or Backspace without a null check, so callers pass a non-null
        /// action.
        /// </summary>
        private readonly Action onBack;

        private TMP_Text instructionsLabel;
        private Button leftButton;
        private Button rightButton;
        private Button actionButton;
        private GameObject actionRoot;
        private TMP_Text detailsHeader;
        private TMP_Text detailsBody;

        private int index;
        private int count;
        /// <summary>
        /// Static, so a navigator rebuilt for the same screen resumes on the row last used; the
        /// constructor clamps it to the new count.
        /// </summary>
        private static int lastIndex;

        /// <summary>
        /// Starts as an empty array rather than null, so Length checks work when no controller is
        /// found.
        /// </summary>
        private Toggle[] toggles = Array.Empty<Toggle>();

        // Last seen text of the instructions label.
        private string lastInstructionsText = StringTable.R();

        public BuyInNavigator(SpeechEngine speech, Action onBack)
        {
            this.speech = speech;
            this.onBack = onBack;
            this.FindControls();
            // Example: a saved row of 1 with only one row now gives 0; with no rows the index is
            // 0.
            this.index = (this.count <= 0) ? 0 : Mathf.Clamp(BuyInNavigator.lastIndex, 0, this.count - 1);
            // Capturing the current text now keeps the first ResetPosition from treating it as a
            // change.
            this.lastInstructionsText = ((this.instructionsLabel != null) ? this.instructionsLabel.text?.Trim() : null) ?? StringTable.R();
        }

        private void FindControls()
        {
            // If no controller exists, count stays 0 and every control field stays null.
            var picker = UnityEngine.Object.FindAnyObjectByType<HUBBnBBuyInScreenController>();
            if (picker == null)
            {
                this.count = 0;
                return;
            }

            var raw = BuyInNavigator.GetField<Component>(picker, StringTable.hu());
            // Each lookup is guarded by the one before it, so a missing field leaves later
            // controls null instead of throwing.
            var choice = (raw != null) ? BuyInNavigator.GetField<Component>(raw, StringTable.hV()) : null;
            this.instructionsLabel = (choice != null) ? BuyInNavigator.GetField<TMP_Text>(choice, StringTable.hv()) : null;

            var action = (raw != null) ? BuyInNavigator.GetField<Component>(raw, StringTable.hW()) : null;
            this.actionRoot = (action != null) ? action.gameObject : null;
            this.actionButton = (action != null) ? BuyInNavigator.GetField<Button>(action, StringTable.hw()) : null;

            var details = BuyInNavigator.GetField<Component>(picker, StringTable.hR());
            this.detailsHeader = (details != null) ? BuyInNavigator.GetField<TMP_Text>(details, StringTable.Bd()) : null;
            this.detailsBody = (details != null) ? BuyInNavigator.GetField<TMP_Text>(details, StringTable.hr()) : null;

            if (raw != null)
            {
                // The side buttons and toggles are searched only under this component, and the
                // first name match wins for each side button.
                var buttons = raw.GetComponentsInChildren<Button>(false);
                this.leftButton = buttons
                    .FirstOrDefault((Button b) => b.name.IndexOf(StringTable.pg(), StringComparison.OrdinalIgnoreCase) >= 0);
                this.rightButton = buttons
                    .FirstOrDefault((Button b) => b.name.IndexOf(StringTable.pH(), StringComparison.OrdinalIgnoreCase) >= 0);
                this.toggles = raw.GetComponentsInChildren<Toggle>(false)
                    .Where((Toggle t) => t.name.IndexOf(StringTable.ph(), StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();
            }

            // Count is 0, 1 or 2. With both controls found, row 0 is instructions and row 1 is the
            // action; with only the action found, row 0 is the action.
            this.count = ((this.instructionsLabel != null) ? 1 : 0) + ((this.actionButton != null) ? 1 : 0);
            FileLogger.Log(string.Format(StringTable.hX(), new object[]
            {
                this.instructionsLabel != null,
                this.actionButton != null,
                this.leftButton != null,
                this.rightButton != null,
                this.toggles.Length
            }));
        }

        private bool HasInstructions => this.instructionsLabel != null;

        private bool IsInstructionsRow(int row) => this.HasInstructions && row == 0;

        /// <summary>
        /// The action row is the last row, and it must be row 1 when instructions exist. With only
        /// a label, the count is 1 and there is no action row.
        /// </summary>
        private bool IsActionRow(int row) =>
            this.actionButton != null &&
            row == this.count - 1 &&
            (!this.HasInstructions || row == 1);

        public int Index => this.index;

        public int Count => this.count;

        public bool IsAtTopRow => this.index <= 0;

        /// <summary>
        /// With count 0 this is true, because 0 &gt;= -1.
        /// </summary>
        public bool IsAtBottomRow => this.index >= this.count - 1;

        public int CurrentColumn => 0;

        /// <summary>
        /// Direction is ignored: this always returns to row 0 and speaks any details text first.
        /// </summary>
        public void MoveHorizontal(bool announce = true, bool interrupt = true)
        {
            this.index = 0;
            BuyInNavigator.lastIndex = 0;
            if (announce)
            {
                this.AnnounceWithDetails(interrupt);
            }
        }

        /// <summary>
        /// The row argument is ignored; this behaves like MoveHorizontal.
        /// </summary>
        public void MoveToRow(int row = -1, bool announce = true, bool interrupt = true)
        {
            this.index = 0;
            BuyInNavigator.lastIndex = 0;
            if (announce)
            {
                this.AnnounceWithDetails(interrupt);
            }
        }

        /// <summary>
        /// The column argument is ignored and the last row is selected; Math.Max keeps the index at
        /// 0 when there are no rows.
        /// </summary>
        public void MoveToColumn(int column = -1, bool announce = true, bool interrupt = true)
        {
            this.index = Math.Max(0, this.count - 1);
            BuyInNavigator.lastIndex = this.index;
            if (announce)
            {
                this.AnnounceCurrent(interrupt);
            }
        }

        /// <summary>
        /// Does not move; it only speaks the current row again.
        /// </summary>
        public void MoveVertical(bool announce = true, bool interrupt = true)
        {
            if (announce)
            {
                this.AnnounceCurrent(interrupt);
            }
        }

        public void ResetPosition()
        {
            // No keys are handled while the window is unfocused.
            if (!Application.isFocused)
            {
                return;
            }

            // Checked before any key so that text changed by a side-button click on an earlier
            // frame is spoken. Each branch below returns, so at most one key acts per frame.
            this.CheckInstructionsChanged();

            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                this.Move(1);
                return;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                this.Move(-1);
                return;
            }

            // Left and Right act only on the instructions row; on the action row they do nothing.
            if (this.IsInstructionsRow(this.index))
            {
                if (Input.GetKeyDown(KeyCode.RightArrow))
                {
                    this.PressSideButton(this.rightButton);
                    return;
                }
                if (Input.GetKeyDown(KeyCode.LeftArrow))
                {
                    this.PressSideButton(this.leftButton);
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // On the instructions row, Enter just repeats it.
                if (this.IsActionRow(this.index))
                {
                    this.PressActionButton(this.actionButton);
                    return;
                }

                this.AnnounceCurrent(true);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                this.onBack();
            }
        }

        private void Move(int delta)
        {
            int newIndex = this.index + delta;
            // There is no wrap-around. For example, at index 1 of 2, Down gives 2, which is
            // rejected, and nothing is spoken.
            if (newIndex < 0 || newIndex >= this.count)
            {
                return;
            }
            this.index = newIndex;
            BuyInNavigator.lastIndex = newIndex;
            this.AnnounceCurrent(true);
        }

        private void PressSideButton(Button button)
        {
            if (button != null && button.isActiveAndEnabled && button.IsInteractable())
            {
                button.onClick.Invoke();
            }
        }

        private void CheckInstructionsChanged()
        {
            // Runs only while the instructions row is selected, so text changes seen elsewhere are
            // not spoken.
            if (!this.IsInstructionsRow(this.index) || this.instructionsLabel == null)
            {
                return;
            }

            string currentText = (this.instructionsLabel.text?.Trim()) ?? StringTable.R();
            // Blank text is ignored without updating the stored copy. If the label goes blank and
            // then shows the old text again, nothing is spoken.
            if (string.IsNullOrEmpty(currentText) || currentText == this.lastInstructionsText)
            {
                return;
            }
            // AnnounceInstructions updates the stored text, so the same text is not spoken on the
            // next frame. The header is left off, so only the toggle position and the new text are
            // read.
            this.AnnounceInstructions(true, false);
        }

        private void PressActionButton(Button button)
        {
            if (button != null && button.isActiveAndEnabled && button.IsInteractable())
            {
                button.onClick.Invoke();
            }
        }

        private void AnnounceWithDetails(bool interrupt)
        {
            string details = this.GetDetailsText();
            // The details interrupt if asked, and the row follows with interrupt off so it is
            // queued after them.
            if (!string.IsNullOrWhiteSpace(details))
            {
                this.speech.Speak(details, interrupt);
                this.AnnounceCurrent(false);
                return;
            }
            this.AnnounceCurrent(interrupt);
        }

        private void AnnounceCurrent(bool interrupt)
        {
            if (this.IsInstructionsRow(this.index))
            {
                this.AnnounceInstructions(interrupt, true);
                return;
            }
            this.AnnounceAction(interrupt);
        }

        /// <summary>
        /// Joins an optional header, the toggle position and the label text. If all are blank, the
        /// header string is spoken alone.
        /// </summary>
        private void AnnounceInstructions(bool interrupt, bool includeHeader)
        {
            string labelText = (this.instructionsLabel != null) ? this.instructionsLabel.text?.Trim() : null;
            this.lastInstructionsText = labelText ?? StringTable.R();
            string togglePosition = this.DescribeSelectedToggle();
            List<string> parts = new List<string>();
            if (includeHeader)
            {
                parts.Add(StringTable.hx());
            }
            if (!string.IsNullOrWhiteSpace(togglePosition))
            {
                parts.Add(togglePosition);
            }
            if (!string.IsNullOrWhiteSpace(labelText))
            {
                parts.Add(labelText);
            }
            this.speech.Speak((parts.Count > 0) ? string.Join(StringTable.d(), parts) : StringTable.hx(), interrupt);
        }

        private void AnnounceAction(bool interrupt)
        {
            string actionText = null;
            if (this.actionRoot != null)
            {
                // Every visible non-blank text under the action root is joined. If that is empty,
                // the button's label is used, or a fixed string when there is no button.
                IEnumerable<string> values = from t in this.actionRoot.GetComponentsInChildren<TMP_Text>(false)
                                              where !string.IsNullOrWhiteSpace(t.text)
                                              select t.text.Trim();
                actionText = string.Join(StringTable.d(), values);
            }
            if (string.IsNullOrWhiteSpace(actionText))
            {
                actionText = ((this.actionButton != null) ? GridNavigator.GetLabel(this.actionButton) : StringTable.DG());
            }
            this.speech.Speak(actionText, interrupt);
        }

        private string DescribeSelectedToggle()
        {
            if (this.toggles.Length == 0)
            {
                return null;
            }
            int selectedIndex = Array.FindIndex(this.toggles, (Toggle t) => t != null && t.isOn);
            // When no toggle is on, the first is reported. With three toggles and the second on,
            // the format receives 2 and 3.
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }
            return string.Format(StringTable.hY(), selectedIndex + 1, this.toggles.Length);
        }

        private string GetDetailsText()
        {
            // Each part counts only while its object is active in the hierarchy. Null is returned
            // when both are blank, so AnnounceWithDetails skips the details.
            string header = (this.detailsHeader != null && this.detailsHeader.gameObject.activeInHierarchy) ? this.detailsHeader.text?.Trim() : null;
            string body = (this.detailsBody != null && this.detailsBody.gameObject.activeInHierarchy) ? this.detailsBody.text?.Trim() : null;
            IEnumerable<string> parts = new string[]
            {
                header,
                body
            }.Where((string t) => !string.IsNullOrWhiteSpace(t));
            if (!parts.Any<string>())
            {
                return null;
            }
            return string.Join(StringTable.G(), parts);
        }

        private static T GetField<T>(object target, string fieldName) where T : class
        {
            // Walks up the base types because Type.GetField does not return private fields
            // declared on a base class. It returns null when no type has the field or when its
            // value is not a T.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target) as T;
                }
            }
            return default(T);
        }
    }

}
