/*
 * Adds keyboard navigation to the add-friend popup that opens from the friends hub. ApplyPatch
 * creates the single shared instance and adds a Harmony postfix to a HUBProfileScreenController
 * method. That postfix adds a listener to the hub's OnOpenAddFriend event, and the listener finds
 * the overlay, subscribes to its close and result events and marks it open. Activate2 pushes the
 * navigator onto the ScreenManager once the popup is visible. After that, Rebuild groups the input
 * field and buttons into GridNavigators, and Reset handles Tab between groups and removes the
 * navigator when the popup closes or hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using HarmonyLib;
using Accessibility.MessageReader;
using Localization2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TPCI.Localization;

namespace Accessibility
{
    internal sealed partial class FriendsOverlayNavigator : INamedTarget
    {
        /// <summary>
        /// Static so the static Harmony postfix and Activate2 can reach the navigator; the
        /// constructor sets it, so it holds the last instance created and stays null until
        /// ApplyPatch runs.
        /// </summary>
        private static FriendsOverlayNavigator? instance;
        private readonly ScreenManager screenManager;
        private readonly List<GridNavigator> navigators = new List<GridNavigator>();
        private int currentIndex;
        private AddFriendOverlayScreenGroup? overlay;
        private FriendsHUBScreenController? hookedFriendsHub;
        private AddFriendOverlayScreenGroup? subscribedOverlay;
        /// <summary>
        /// isOpen follows the popup's open and close events, while isPushed records whether this
        /// navigator is on the ScreenManager stack; Reset clears both.
        /// </summary>
        private bool isPushed;
        private bool isOpen;

        public string Name
        {
            get
            {
                return StringTable.ay();
            }
        }

        public FriendsOverlayNavigator(ScreenManager manager)
        {
            screenManager = manager;
            instance = this;
        }

        public static void ApplyPatch(Harmony harmony, ScreenManager manager)
        {
            // The constructor stores itself in the static field, so the new object does not need
            // to be kept here.
            new FriendsOverlayNavigator(manager);

            var method = AccessTools.Method(typeof(HUBProfileScreenController), StringTable.dh());
            if (method == null)
            {
                FileLogger.LogError(StringTable.dI());
                return;
            }

            // If the method lookup fails, nothing is patched and the popup is never hooked.
            harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(FriendsOverlayNavigator), StringTable.di())));
            FileLogger.Log(StringTable.dJ());
        }

        /// <summary>
        /// Runs after the patched profile method and reads the hub from a field found through
        /// GetFieldValue.
        /// </summary>
        private static void ProfileActivated_Postfix(HUBProfileScreenController __instance)
        {
            if (instance == null)
            {
                return;
            }

            var friendsHub = GetFieldValue<FriendsHUBScreenController>(__instance, StringTable.dj());
            // Comparing with the last hooked hub keeps one listener per hub when the profile
            // method runs again; a different hub instance is hooked as well.
            if (friendsHub == null || instance.hookedFriendsHub == friendsHub)
            {
                return;
            }

            instance.hookedFriendsHub = friendsHub;
            friendsHub.OnOpenAddFriend?.AddListener(instance.HandleOpenAddFriend);
        }

        private void HandleOpenAddFriend()
        {
            // FindOverlay includes inactive objects, so the overlay can be found before it is
            // shown.
            overlay = FindOverlay();
            SubscribeOverlay(overlay);
            isOpen = true;
        }

        public static void Activate2()
        {
            var navigator = instance;
            // Returns unless the popup has been opened and is not already pushed; isPushed is set
            // before Push, so repeated calls push it only once.
            if (navigator == null || navigator.isPushed || !navigator.isOpen)
            {
                return;
            }

            if (navigator.overlay == null)
            {
                navigator.overlay = navigator.FindOverlay();
            }

            // Pushes only once the popup is actually shown, so Reset does not pop it straight away.
            if (!IsOverlayVisible(navigator.overlay))
            {
                return;
            }

            navigator.isPushed = true;
            navigator.screenManager.Push(navigator);
        }

        public void Activate()
        {
            Rebuild(true);
        }

        public void Focus()
        {
            Rebuild(true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Rebuild(true);
        }

        public string GetDescription()
        {
            // Gives the group index and the grid position, using -1 when no group is selected.
            return isOpen
                ? string.Format(StringTable.dK(), currentIndex, CurrentNav?.Index ?? -1)
                : StringTable.dk();
        }

        private GridNavigator? CurrentNav
        {
            get
            {
                // Returns null when the index is outside the list, for example after Rebuild found
                // no controls.
                return currentIndex >= 0 && currentIndex < navigators.Count ? navigators[currentIndex] : null;
            }
        }

        public void Reset()
        {
            // Once the popup is closed or hidden, both flags are cleared and the navigator removes
            // itself, so a later Activate2 can push it again.
            if (!isOpen || !IsOverlayVisible(overlay))
            {
                isPushed = false;
                isOpen = false;
                screenManager.Remove(this);
                return;
            }

            // Keys are not read while the game window lacks focus.
            if (!Application.isFocused)
            {
                return;
            }

            if (navigators.Count == 0)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                if (navigators.Count > 1)
                {
                    var backwards = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    // Adding Count before the modulo keeps the index from going negative: with 3
                    // groups, Shift+Tab from 0 gives (0 - 1 + 3) % 3 = 2, and Tab from 2 gives 5 %
                    // 3 = 0.
                    currentIndex = ((currentIndex + (backwards ? -1 : 1)) + navigators.Count) % navigators.Count;
                    navigators[currentIndex].MoveHorizontal(true, true);
                }

                return;
            }

            // When no Tab key was pressed, the current group gets a ResetPosition call.
            CurrentNav?.ResetPosition();
        }

        private void CloseOverlay()
        {
            overlay?.Close();
        }

        private void Rebuild(bool announce)
        {
            // Clearing comes first, so old groups are gone even when no overlay is known.
            navigators.Clear();
            if (overlay == null)
            {
                return;
            }

            var input = GetFieldValue<TMP_InputField>(overlay, StringTable.dL());
            // The input field is its own group and is added only if it is active, so it comes
            // before the buttons when present.
            if (input != null && input.isActiveAndEnabled)
            {
                AddGroup(new List<Selectable>
                {
                    input,
                });
            }

            var send = GetFieldValue<Button>(overlay, StringTable.dl());
            // Only active buttons that pass IsTopLevelButton are kept, ordered top to bottom and
            // then left to right by GetSortKey.
            var buttons = overlay.GetComponentsInChildren<Button>(includeInactive: false)
                .Where(button => button.isActiveAndEnabled)
                .Where(button => IsTopLevelButton(button, send, overlay.transform))
                .OrderBy(button => GetSortKey(button.transform))
                .Cast<Selectable>()
                .ToList();
            if (buttons.Count > 0)
            {
                var group = AddGroup(buttons);
                group.AllowVertical = true;
                group.AllowHorizontal = true;
            }

            if (navigators.Count == 0)
            {
                return;
            }

            // currentIndex goes back to 0 only when at least one group exists.
            currentIndex = 0;
            if (!announce)
            {
                return;
            }

            screenManager.Speech.A(Name, interrupt: true);
            navigators[0].MoveHorizontal(true, false);
            LogButtons();
        }

        private GridNavigator AddGroup(List<Selectable> items)
        {
            // Tab is handled in Reset to switch between groups, and every group's back action
            // closes the overlay.
            var navigator = new GridNavigator(screenManager.Speech)
            {
                AllowTab = false,
            };
            navigator.SetItems(items, null);
            navigator.OnBack = CloseOverlay;
            navigators.Add(navigator);
            return navigator;
        }

        private static bool IsTopLevelButton(Button button, Button? send, Transform root)
        {
            // The send button is always kept, even if it would fail the checks below.
            if (send != null && button == send)
            {
                return true;
            }

            // Walks up from the parent to the overlay root; a Button on any ancestor in between
            // means this button is nested inside another one and is left out.
            for (var transform = button.transform.parent; transform != null && transform != root; transform = transform.parent)
            {
                if (transform.GetComponent<Button>() != null)
                {
                    return false;
                }
            }

            // Buttons whose object name matches IsActionName are left out unless IsAllowedButton
            // accepts them.
            if (IsActionName(button.gameObject.name) && !IsAllowedButton(button))
            {
                return false;
            }

            return true;
        }

        private static bool IsActionName(string name)
        {
            // The name is trimmed and lowercased, so case or surrounding spaces do not change a
            // match.
            var key = name.Trim().ToLowerInvariant();
            return key == StringTable.dM()
                || key == StringTable.dm()
                || key == StringTable.dN()
                || key == StringTable.dn()
                || key == StringTable.dO()
                || key == StringTable.@do()
                || key == StringTable.dP();
        }

        private void LogButtons()
        {
            if (overlay == null)
            {
                return;
            }

            var enumerable = overlay.GetComponentsInChildren<Button>(includeInactive: false)
                .Where(color => color.isActiveAndEnabled)
                .Select(DescribeButton);
            // Writes the group count and every active button, each with a suffix that shows
            // whether it passed the top-level check.
            FileLogger.Log(string.Format(StringTable.dp(), navigators.Count, string.Join(StringTable.d(), enumerable)));
        }

        private AddFriendOverlayScreenGroup? FindOverlay()
        {
            return UnityEngine.Object.FindAnyObjectByType<AddFriendOverlayScreenGroup>(FindObjectsInactive.Include);
        }

        private void SubscribeOverlay(AddFriendOverlayScreenGroup? overlayGroup)
        {
            // Subscribing only once per overlay object stops listeners from being added twice when
            // the popup opens again.
            if (overlayGroup == null || subscribedOverlay == overlayGroup)
            {
                return;
            }

            subscribedOverlay = overlayGroup;
            overlayGroup.OnClose?.AddListener(OnOverlayClosed);
            overlayGroup.OnAddFriendSuccess?.AddListener(OnAddFriendResult);
            overlayGroup.OnAddFriendFail?.AddListener(OnAddFriendResult);
        }

        private void OnAddFriendResult(string key)
        {
            var localized = LocalizationManager.Instance?.GetString(key);
            // Uses the fallback text when the lookup returns null or blank, or when the result
            // contains the StringTable.a() text.
            var message = string.IsNullOrWhiteSpace(localized) || localized!.Contains(StringTable.a())
                ? GetFallbackMessage(key)
                : localized!;
            FileLogger.Log(StringTable.dQ() + key + StringTable.dq() + localized + StringTable.dR() + message + StringTable.dr());
            if (!string.IsNullOrWhiteSpace(message))
            {
                screenManager.Speech.A(message, interrupt: true);
            }
        }

        /// <summary>
        /// Three known keys get their own fallback text; any other key gets the default one.
        /// </summary>
        private static string GetFallbackMessage(string key)
        {
            if (key == StringTable.dS())
            {
                return StringTable.dt();
            }

            if (key == StringTable.ds())
            {
                return StringTable.dU();
            }

            if (key == StringTable.dT())
            {
                return StringTable.du();
            }

            return StringTable.dV();
        }

        private static bool IsOverlayVisible(AddFriendOverlayScreenGroup? overlayGroup)
        {
            if (overlayGroup == null || !overlayGroup.gameObject.activeInHierarchy)
            {
                return false;
            }

            var componentInParent = overlayGroup.GetComponentInParent<CanvasGroup>();
            // A popup with no parent CanvasGroup counts as visible; with one, the alpha must be
            // above 0.1, so an alpha of 0.05 counts as hidden.
            return componentInParent == null || componentInParent.alpha > 0.1f;
        }

        private static T? GetFieldValue<T>(object target, string fieldName) where T : class
        {
            // Walks up the base types because GetField with NonPublic does not return private
            // fields declared on a base class; returns null when the field is missing or its value
            // is not a T.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return field.GetValue(target) as T;
                }
            }

            return null;
        }

        private static float GetSortKey(Transform transform)
        {
            var position = transform.position;
            // Scaling y by 10000 makes rows decide the order before x does: a button at y 100, x
            // 20 has key -999980 and comes before one at y 50, x 500 with key -499500.
            return (-position.y * 10000f) + position.x;
        }

        private string DescribeButton(Button button)
        {
            // The null-forgiving use of overlay relies on LogButtons, its only caller, having
            // checked it for null.
            return button.gameObject.name + (IsTopLevelButton(button, GetFieldValue<Button>(overlay, StringTable.dl()), overlay!.transform)
                ? StringTable.R()
                : StringTable.dv());
        }

        private void OnOverlayClosed()
        {
            // Only the flag changes here; the next Reset call sees it and removes the navigator.
            isOpen = false;
        }
    }
}
