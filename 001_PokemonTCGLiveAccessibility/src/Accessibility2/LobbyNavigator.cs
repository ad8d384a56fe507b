/*
 * Speaks and navigates the lobby screen of a tournament run. TryShow pushes the single instance
 * once an active HUBBnbLobbyRunController exists, and Activate and Focus scan the buttons and
 * announce the screen. The buttons are the active, interactable Buttons under the controller's
 * root canvas, sorted by screen position. Reset removes the screen when the controller is gone or
 * inactive. Otherwise it compares a signature of the buttons' count and names with the last one,
 * and on a change it rescans while keeping the selected index. Announce adds the title, match
 * progress and record, read through reflection and a data-manager singleton, and leaves out any
 * part that is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using _Rainier.Features.BuildAndBattle;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessible navigation for the lobby screen of a tournament run: lists the usable buttons
    /// of the screen's canvas and speaks the title, match progress and record.
    /// </summary>
    internal sealed partial class LobbyNavigator : INamedTarget
    {
        /// <summary>
        /// The instance made by Begin; TryShow does nothing until it is set.
        /// </summary>
        private static LobbyNavigator? state;

        private readonly ScreenManager screenManager;
        private readonly GridNavigator navigator;
        private HUBBnbLobbyRunController? controller;
        /// <summary>
        /// Stops TryShow from pushing the screen twice, and Reset clears it when the screen is
        /// removed.
        /// </summary>
        private bool isOpen;

        public string Name => StringTable.LobbyScreenName();

        /// <summary>Names of the usable buttons at the last scan, used to detect screen changes.</summary>
        private string lastSignature = StringTable.EmptyText();

        public LobbyNavigator(ScreenManager screenManager)
        {
            this.screenManager = screenManager;
            state = this;
            this.navigator = new GridNavigator(this.screenManager.Speech) { AllowTab = false };
        }

        public static void Begin(ScreenManager screenManager)
        {
            new LobbyNavigator(screenManager);
        }

        /// <summary>Pushes the lobby screen when its controller is present and active.</summary>
        public static void TryShow()
        {
            LobbyNavigator? current = state;
            if (current == null || current.isOpen)
            {
                return;
            }

            HUBBnbLobbyRunController? found = null;
            try
            {
                // Exceptions from the lookup are swallowed, so the controller is then treated as
                // not found.
                found = UnityEngine.Object.FindAnyObjectByType<HUBBnbLobbyRunController>();
            }
            catch
            {
            }
            if (found == null || !found.gameObject.activeInHierarchy)
            {
                return;
            }

            current.controller = found;
            current.isOpen = true;
            current.screenManager.Push(current);
        }

        public void Activate()
        {
            CollectItems();
            // Storing the signature here keeps the next Reset from treating the fresh scan as a
            // change.
            lastSignature = GetSignature();
            Announce();
        }

        public void Focus()
        {
            CollectItems();
            lastSignature = GetSignature();
            Announce();
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            // Exit does not update lastSignature, so if the buttons changed, the next Reset
            // rescans once more.
            CollectItems();
            Announce();
        }

        public string GetDescription()
        {
            if (controller != null)
            {
                return string.Format(StringTable.LobbyPositionFormat(), navigator.Index, navigator.Count);
            }
            return StringTable.LobbyClosedDescription();
        }

        public void Reset()
        {
            // The screen was closed or destroyed: remove this screen.
            if (controller == null || !controller.gameObject.activeInHierarchy)
            {
                // Only the screen is removed; nothing is hidden, because the game already
                // deactivated or destroyed the controller.
                isOpen = false;
                screenManager.Remove(this);
                controller = null;
                return;
            }

            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            // The set of usable buttons changed: rescan and keep the position.
            string signature = GetSignature();
            if (signature != lastSignature)
            {
                lastSignature = signature;
                // The index is saved before CollectItems replaces the item list.
                int index = navigator.Index;
                CollectItems();
                // The clamp keeps the old position valid when the list shrinks: index 4 with 3
                // buttons becomes 2.
                navigator.SelectItemAt(Mathf.Clamp(index, 0, navigator.Count - 1), false, true);
                return;
            }

            navigator.ResetPosition();
        }

        private void CollectItems()
        {
            // The buttons are cast to Selectable because SetItems takes that type; sorting uses
            // the same screen key as the options dialog.
            List<Selectable> items = GetButtons()
                .Cast<Selectable>()
                .OrderBy(selectable => GetScreenSortKey(selectable.transform))
                .ToList();
            navigator.SetItems(items, Describe);
            navigator.UseVerticalNavigation();
        }

        private void Announce()
        {
            if (controller == null)
            {
                return;
            }

            List<string> parts = new List<string> { Name };
            // The title comes from a field read through reflection by name, and placeholder text
            // is skipped.
            string? title = GetText(GetField<TMP_Text>(controller, StringTable.LobbyTitleFieldName()));
            if (!string.IsNullOrWhiteSpace(title) && title != StringTable.LobbyPlaceholderTitle())
            {
                parts.Add(title!);
            }
            string? progress = GetMatchProgress();
            if (!string.IsNullOrWhiteSpace(progress))
            {
                parts.Add(progress!);
            }
            string? record = GetRecord();
            if (!string.IsNullOrWhiteSpace(record))
            {
                parts.Add(record!);
            }

            screenManager.Speech.Speak(string.Join(StringTable.SentenceSeparator(), parts), true);
            // The navigator is moved only when at least one button was found.
            if (navigator.Count > 0)
            {
                navigator.MoveHorizontal(true, false);
            }

            // GetButtons runs again here for the log, so the names reflect the canvas at logging
            // time.
            FileLogger.Log(string.Format(StringTable.LobbyButtonsLogFormat(), navigator.Count, string.Join(StringTable.Separator(), GetButtons().Select(button => button.gameObject.name))));
        }

        /// <summary>All active, interactable buttons under the screen's root canvas.</summary>
        private List<Button> GetButtons()
        {
            if (controller == null)
            {
                return new List<Button>();
            }

            Canvas canvas = controller.GetComponentInParent<Canvas>();
            // Without a parent Canvas, the controller's transform root is searched instead.
            Transform root = canvas != null ? canvas.rootCanvas.transform : controller.transform.root;
            return root.GetComponentsInChildren<Button>(false)
                .Where(button => button.isActiveAndEnabled && button.IsInteractable())
                .ToList();
        }

        private string GetSignature()
        {
            List<Button> buttons = GetButtons();
            // The count comes first, then the names in hierarchy order. Adding, removing, renaming
            // or reordering a usable button therefore changes the string and triggers a rescan.
            return buttons.Count.ToString() + StringTable.SignatureCountSeparator() + string.Join(StringTable.SignatureSeparator(), buttons.Select(button => button.gameObject.name));
        }

        private string? GetMatchProgress()
        {
            try
            {
                // A missing manager, any exception, or a match count of zero or less gives null,
                // and progress is then left out of the announcement. With 5 matches and 2 results,
                // 2 and 5 are formatted.
                BnbDataManager manager = ManagerSingleton<BnbDataManager>.instance;
                if (manager == null)
                {
                    return null;
                }
                int total = manager.eventMatchCount;
                // A null result list counts as zero matches played.
                int played = manager.matchResults?.Count ?? 0;
                if (total > 0)
                {
                    return string.Format(StringTable.MatchProgressFormat(), played, total);
                }
            }
            catch
            {
            }
            return null;
        }

        private string? GetRecord()
        {
            // The null-forgiving operator relies on Announce checking controller before calling
            // this method.
            Component? record = GetField<Component>(controller!, StringTable.LobbyRecordFieldName());
            string? first = record != null ? GetText(GetField<TMP_Text>(record, StringTable.RecordPrimaryFieldName())) : null;
            string? second = record != null ? GetText(GetField<TMP_Text>(record, StringTable.RecordSecondaryFieldName())) : null;
            // Either label on its own is enough; when both are blank or missing, the record is
            // omitted.
            IEnumerable<string?> texts = new[] { first, second }.Where(text => !string.IsNullOrWhiteSpace(text));
            if (!texts.Any())
            {
                return null;
            }
            return string.Join(StringTable.ListSeparator(), texts);
        }

        private static string? GetText(TMP_Text? text)
        {
            // Hidden or blank labels count as missing, so stale text on inactive objects is not
            // spoken.
            if (text == null || !text.gameObject.activeInHierarchy || string.IsNullOrWhiteSpace(text.text))
            {
                return null;
            }
            return text.text.Trim();
        }

        /// <summary>Reads an instance field by name, searching the type and its base types.</summary>
        private static T? GetField<T>(object target, string fieldName) where T : class
        {
            // Base types are walked because Type.GetField with NonPublic does not return private
            // fields declared on a base class. The most derived match wins.
            for (Type? type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    // The as cast yields null when the field's value is not a T.
                    return field.GetValue(target) as T;
                }
            }
            return null;
        }

        private static float GetScreenSortKey(Transform transform)
        {
            // Y is weighted by 10000 so rows sort top to bottom, and X breaks ties left to right.
            Vector3 position = transform.position;
            // Larger Y is higher on screen. Keep X as the tie-breaker for rows.
            return -position.y * 10000f + position.x;
        }
    }
}
