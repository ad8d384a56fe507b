/*
 * Gives screen-reader and keyboard navigation over the battle options dialog. Begin creates one
 * instance and keeps it in a static field. TryShow then finds the BattleSettings component, shows
 * it and pushes the navigator onto the ScreenManager, or rescans if the dialog is already open.
 * Collect loads the dialog's visible controls into a GridNavigator in screen order and sets the
 * back action to Close. Reset closes the screen once the dialog is inactive; otherwise left and
 * right arrows step a focused slider by a tenth of its range or cycle a dropdown. The isOpen flag
 * keeps each Push matched by a single Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessible navigation for the battle Options dialog (sliders, dropdowns and buttons).
    /// </summary>
    internal sealed class BattleSettingsNavigator : INamedTarget
    {
        /// <summary>
        /// Holds the last constructed instance. TryShow works only after Begin has run, and a later
        /// Begin replaces the earlier instance.
        /// </summary>
        private static BattleSettingsNavigator? state;

        private readonly ScreenManager screenManager;
        private readonly GridNavigator navigator;
        private BattleSettings? settings;
        private bool isOpen;

        public string Name => StringTable.BattleOptionsMenu();

        public BattleSettingsNavigator(ScreenManager screenManager)
        {
            this.screenManager = screenManager;
            state = this;
            this.navigator = new GridNavigator(screenManager.Speech) { AllowTab = false };
        }

        public static void Begin(ScreenManager screenManager)
        {
            // The constructor stores itself in state, so the new object does not need to be kept
            // here.
            new BattleSettingsNavigator(screenManager);
            FileLogger.Log(StringTable.BattleOptionsOpenedLog());
        }

        /// <summary>Shows the Options dialog and pushes it as the current screen.</summary>
        public static bool TryShow()
        {
            // Returns false both when Begin has never run and when no dialog is found.
            return state != null && state.Show();
        }

        private bool Show()
        {
            BattleSettings? found = GetVisibleSettings();
            if (found == null)
            {
                screenManager.Speech.Speak(StringTable.BattleOptionsNotFound(), true);
                return false;
            }
            settings = found;
            // A failure inside the dialog's own Show is only logged, and the navigator still opens
            // so the dialog can be read and closed.
            try { found.Show(); }
            catch (Exception ex) { FileLogger.LogError(StringTable.BattleOptionsShowFailed() + ex.Message); }
            // Pushing again while open would stack a second copy of this screen, so an open
            // navigator only rescans and announces.
            if (!isOpen)
            {
                isOpen = true;
                screenManager.Push(this);
            }
            else
            {
                Collect(true);
            }
            return true;
        }

        private static BattleSettings? GetVisibleSettings()
        {
            // Inactive objects are included, so the dialog found here may be hidden; Focus and
            // Reset check activeInHierarchy before using it. Only the first match is kept.
            BattleSettings? settings = UnityEngine.Object.FindObjectsByType<BattleSettings>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            if (settings == null)
            {
                return null;
            }
            return settings;
        }

        public void Activate()
        {
            Collect(true);
        }

        public void Focus()
        {
            // Does nothing while the dialog is hidden, because Reset closes the screen in that
            // state.
            if (settings == null || !settings.gameObject.activeInHierarchy)
            {
                return;
            }
            Collect(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Collect(true);
        }

        public string GetDescription()
        {
            if (settings != null)
            {
                return string.Format(StringTable.BattleOptionsPositionFormat(), navigator.Index, navigator.Count);
            }
            return StringTable.BattleOptionsClosedDescription();
        }

        public void Reset()
        {
            // The dialog was hidden or destroyed: close this screen.
            if (settings == null || !settings.gameObject.activeInHierarchy)
            {
                Close();
                return;
            }

            // Do not react while the window is unfocused.
            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            // GetKeyDown is true only on the frame the key goes down, so holding an arrow moves
            // the value by one step.
            bool left = Input.GetKeyDown(KeyCode.LeftArrow);
            bool right = Input.GetKeyDown(KeyCode.RightArrow);
            if (left || right)
            {
                Selectable? current = navigator.Current;

                // Live percentage updates for the selected slider.
                if (current is Slider slider && slider.interactable)
                {
                    // A step is 10% of the range. For a 0 to 1 slider the step is 0.1, so ten
                    // presses go from min to max. A zero-width range falls back to 0.1, and the
                    // clamp keeps the value at min.
                    float step = (slider.maxValue - slider.minValue) * 0.10f;
                    if (step <= 0f)
                    {
                        step = 0.1f;
                    }

                    slider.value = Mathf.Clamp(slider.value + (right ? step : -step), slider.minValue, slider.maxValue);
                    navigator.MoveVertical(true, true);
                    // Returning here skips ResetPosition for the handled key press.
                    return;
                }

                // Cycle the selected dropdown's value.
                if (current is TMP_Dropdown dropdown && dropdown.interactable && dropdown.options != null && dropdown.options.Count > 0)
                {
                    int direction = right ? 1 : -1;
                    // Adding Count keeps the left operand non-negative, because C# % keeps the
                    // sign of the dividend. With 3 options, value 0 and left gives (0 - 1 + 3) % 3
                    // = 2, which wraps to the last option.
                    dropdown.value = (dropdown.value + direction + dropdown.options.Count) % dropdown.options.Count;
                    navigator.MoveVertical(true, true);
                    return;
                }
            }

            // Reached for any other key, or when the arrow keys land on a control that is neither
            // a slider nor a dropdown.
            navigator.ResetPosition();
        }

        /// <summary>
        /// Rebuilds the item list from the dialog's current children on every call, so controls
        /// shown or hidden since the last call are picked up. Every caller here passes true.
        /// </summary>
        private void Collect(bool announce)
        {
            if (settings == null)
            {
                return;
            }

            // Every visible control of the dialog, sorted by screen position (top → bottom, left → right).
            List<Selectable> items = settings.GetComponentsInChildren<Selectable>(false)
                .Where(selectable => selectable != null && selectable.gameObject.activeInHierarchy && !(selectable is Scrollbar))
                .OrderBy(selectable => GetScreenSortKey(selectable.transform))
                .ToList();

            // Describe supplies each item's spoken text, adding the percentage for sliders and the
            // chosen option for dropdowns.
            navigator.SetItems(items, Describe);
            navigator.AllowVertical = true;
            navigator.AllowHorizontal = false;
            navigator.OnBack = Close;

            if (!announce)
            {
                return;
            }

            screenManager.SetPausedTitle(this, Name);
            screenManager.Speech.Speak(Name, true);
            if (items.Count > 0)
            {
                navigator.MoveHorizontal(true, false);
            }
            else
            {
                screenManager.Speech.Speak(StringTable.NoElements(), false);
            }

            // Logs the item count and at most the first 12 object names.
            FileLogger.Log(string.Format(StringTable.BattleOptionsItemsFormat(), items.Count, string.Join(StringTable.Separator(), items.Take(12).Select(selectable => selectable.gameObject.name))));
        }

        private void Close()
        {
            // The guard lets both the back action and Reset call Close without hiding or removing
            // twice.
            if (!isOpen)
            {
                return;
            }
            isOpen = false;
            try { settings?.Hide(); }
            catch (Exception ex) { FileLogger.LogError(StringTable.BattleOptionsCloseFailed() + ex.Message); }
            // Clearing settings makes GetDescription report the closed text.
            settings = null;
            screenManager.Remove(this);
        }

        private static string Describe(Selectable selectable)
        {
            if (selectable is Slider slider)
            {
                // InverseLerp maps the value into 0 to 1. With min 0, max 2 and value 0.5 it gives
                // 0.25, which is spoken as 25.
                int percent = Mathf.RoundToInt(Mathf.InverseLerp(slider.minValue, slider.maxValue, slider.value) * 100f);
                return string.Format(StringTable.SliderPercentFormat(), GridNavigator.DescribeSelectable(selectable), percent);
            }

            if (selectable is TMP_Dropdown dropdown)
            {
                // Null options or an out-of-range index give EmptyText, and in that case only the
                // control's own description is spoken.
                string value = dropdown.options != null && dropdown.value >= 0 && dropdown.value < dropdown.options.Count
                    ? dropdown.options[dropdown.value].text
                    : StringTable.EmptyText();
                if (!string.IsNullOrEmpty(value))
                {
                    return GridNavigator.DescribeSelectable(selectable) + StringTable.Separator() + value;
                }
                return GridNavigator.DescribeSelectable(selectable);
            }

            return GridNavigator.DescribeSelectable(selectable);
        }

        private static float GetScreenSortKey(Transform transform)
        {
            // Y is weighted by 10000 so it outweighs X. A control at y=50, x=100 gets -499900 and
            // one at y=40, x=0 gets -400000, so the higher control sorts first.
            Vector3 position = transform.position;
            // Larger Y is higher on screen. Keep X as the tie-breaker for rows.
            return -position.y * 10000f + position.x;
        }
    }
}
