/*
 * Speaks reward overlays and lets the user move through their buttons. Harmony postfixes on
 * RewardOverlaysController push the reader onto the ScreenManager on first activation and remove
 * it on the patched close method. FtueState focus changes trigger a rebuild. Refresh gives a
 * GridNavigator either every active button or the single element FtueState focuses. It then speaks
 * a summary built from the tier, title, count, reward list and bottom message. Reward labels come
 * from reflected slot fields, the card database, currency names, localization and fixed fallbacks.
 * Reset drops the reader once the overlay stops showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using CardDatabase.DataAccess;
using HarmonyLib;
using Localization2;
using SharedLogicUtils.source.DataTypes;
using TMPro;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    internal sealed partial class RewardOverlayReader : INamedTarget
    {
        /// <summary>
        /// Holds the most recently constructed reader, which the static postfixes and the focus
        /// handler reach.
        /// </summary>
        private static RewardOverlayReader instance;

        private readonly ScreenManager screens;

        private RewardOverlaysController controller;

        private bool active;

        private readonly GridNavigator navigator;

        private Selectable focusedSelectable;

        public string Name
        {
            get { return StringTable.lF(); }
        }

        public RewardOverlayReader(ScreenManager screens)
        {
            this.screens = screens;
            instance = this;
            // Tab movement is turned off for good. Horizontal movement is switched on or off in
            // each Refresh.
            navigator = new GridNavigator(screens.Speech) { AllowTab = false };
        }

        public static void ApplyPatches(Harmony harmony, ScreenManager screens)
        {
            new RewardOverlayReader(screens);
            MethodInfo activate = AccessTools.Method(typeof(RewardOverlaysController), StringTable.oz());
            if (activate == null)
            {
                FileLogger.LogError(StringTable.PA());
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayReader), StringTable.IA())));
            MethodInfo close = AccessTools.Method(typeof(RewardOverlaysController), StringTable.Pa());
            if (close != null)
            {
                harmony.Patch(close, postfix: new HarmonyMethod(AccessTools.Method(typeof(RewardOverlayReader), StringTable.oM())));
            }
            // The handler reads the static instance when it is called, so it always reaches the
            // newest reader, and it does nothing if there is none.
            FtueState.FocusedElementChanged += () => instance?.OnFocusedElementChanged();
            FileLogger.Log(StringTable.PB());
        }

        private static void Activate_Postfix(RewardOverlaysController __instance)
        {
            if (instance == null)
            {
                return;
            }
            instance.controller = __instance;
            // On the first activation the reader is pushed, and ScreenManager then calls Activate,
            // which refreshes. Later activations while active refresh directly.
            if (!instance.active)
            {
                instance.active = true;
                instance.screens.Push(instance);
                return;
            }
            instance.Refresh(true, true);
        }

        private static void Close_Postfix(RewardOverlaysController __instance)
        {
            // Only a close of the tracked controller while the reader is active removes it.
            if (instance == null || instance.controller != __instance || !instance.active)
            {
                return;
            }
            instance.active = false;
            instance.screens.Remove(instance);
            instance.controller = null;
        }

        public void Activate()
        {
            Refresh(true, true);
        }

        public void Focus()
        {
            Refresh(true, true);
        }

        public void Enter()
        {
        }

        public void Exit()
        {
            Refresh(true, true);
        }

        public string GetDescription()
        {
            if (controller != null)
            {
                return string.Format(StringTable.Pb(), navigator.Index, navigator.Count);
            }
            return StringTable.Nt();
        }

        /// <summary>
        /// Each failure case clears active and takes the reader off the stack, so the next
        /// activation postfix pushes it again. To stay, the overlay must be active in the
        /// hierarchy, be the OverlayManager's current overlay, and offer at least one navigable
        /// item. Otherwise only the navigator position is reset.
        /// </summary>
        public void Reset()
        {
            if (controller == null)
            {
                active = false;
                screens.Remove(this);
                return;
            }
            if (!Application.isFocused)
            {
                return;
            }
            OverlayScreenGroup overlay = controller.activeOverlay;
            if (overlay == null || !overlay.gameObject.activeInHierarchy || !IsCurrentOverlay(overlay))
            {
                active = false;
                screens.Remove(this);
                controller = null;
                return;
            }
            if (navigator.Count == 0)
            {
                active = false;
                screens.Remove(this);
                controller = null;
                return;
            }
            navigator.ResetPosition();
        }

        /// <summary>
        /// A missing OverlayManager gives null, which never equals the non-null overlay passed in,
        /// so the reader closes. An exception instead counts as current, so the reader stays.
        /// </summary>
        private static bool IsCurrentOverlay(OverlayScreenGroup overlay)
        {
            try
            {
                return ManagerSingleton<OverlayManager>.instance?.currentOverlay == overlay;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the FtueState element only while FtueIsRunning, the focus lies on an overlay,
        /// and the element is active and enabled. Otherwise returns null.
        /// </summary>
        private static Selectable GetFtueFocus()
        {
            if (!FtueState.FtueIsRunning || !FtueState.FocusedElementIsOverlay)
            {
                return null;
            }
            Selectable focused = FtueState.FocusedElement;
            if (focused == null || !focused.isActiveAndEnabled)
            {
                return null;
            }
            return focused;
        }

        private void OnFocusedElementChanged()
        {
            if (!active || controller == null)
            {
                return;
            }
            Selectable focused = GetFtueFocus();
            // Nothing needs rebuilding when the focus is the same element as at the last Refresh.
            if (ReferenceEquals(focused, focusedSelectable))
            {
                return;
            }
            // When the focus is released, the full button list is rebuilt silently. When a new
            // element gets focus, the list holds just that element and it is spoken without the
            // summary.
            if (focused == null)
            {
                Refresh(false, true);
                return;
            }
            Refresh(true, false);
        }

        private void Refresh(bool announce, bool includeSummary = true)
        {
            if (controller == null)
            {
                return;
            }
            // The focus is remembered so OnFocusedElementChanged can skip repeats.
            Selectable focused = GetFtueFocus();
            focusedSelectable = focused;
            List<Selectable> items;
            // While FtueState pins the focus, the navigator holds only that element and horizontal
            // movement is disabled. Otherwise it holds every collected button.
            if (focused == null)
            {
                items = CollectSelectables();
            }
            else
            {
                items = new List<Selectable> { focused };
            }
            navigator.SetItems(items, GetComponentText);
            navigator.AllowHorizontal = focused == null;
            // With announce false, the items are updated but nothing is spoken, and includeSummary
            // has no effect.
            if (!announce)
            {
                return;
            }
            string summary = includeSummary ? BuildAnnouncement() : null;
            if (!string.IsNullOrWhiteSpace(summary))
            {
                screens.Speech.Speak(summary, true);
                FileLogger.Log(string.Format(StringTable.PC(), summary, items.Count, focused != null ? StringTable.Pc() : StringTable.R()));
            }
            if (items.Count > 0)
            {
                // The second argument is true only when no summary was spoken just before.
                navigator.MoveHorizontal(true, string.IsNullOrWhiteSpace(summary));
                return;
            }
            // With no items, the reader's name is spoken instead.
            screens.Speech.Speak(Name, string.IsNullOrWhiteSpace(summary));
        }

        /// <summary>
        /// Parts are added in this order: the tier text from a single-tier custom view, or else the
        /// title and content count from a ContentItemRewardOverlay; then the reward list, preceded
        /// by the reader's name when nothing came before it; then the custom view's bottom message.
        /// Blank texts are skipped, and null is returned when no part remains. For example, title
        /// T, count C and rewards R are joined by the StringTable separator as T, C, R.
        /// </summary>
        private string BuildAnnouncement()
        {
            List<string> parts = new List<string>();
            SingleTierCustomView customView = controller?.activeCustomView as SingleTierCustomView;
            if (customView != null)
            {
                string tier = GetComponentText(customView.tierTxt);
                if (!string.IsNullOrWhiteSpace(tier))
                {
                    parts.Add(FormatTierText(tier));
                }
            }
            else if (controller?.activeOverlay is ContentItemRewardOverlay rewardOverlay)
            {
                string title = GetComponentText(rewardOverlay.titleTxt);
                if (!string.IsNullOrWhiteSpace(title))
                {
                    parts.Add(title);
                }
                string contentCount = GetComponentText(rewardOverlay.contentCountTxt);
                if (!string.IsNullOrWhiteSpace(contentCount))
                {
                    parts.Add(contentCount);
                }
            }
            // Rewards are checked even when a custom view was found, because DescribeRewards looks
            // only at the active overlay.
            string rewards = DescribeRewards();
            if (!string.IsNullOrWhiteSpace(rewards))
            {
                if (parts.Count == 0)
                {
                    parts.Add(StringTable.lF());
                }
                parts.Add(rewards);
            }
            if (customView != null)
            {
                string bottomMessage = GetComponentText(customView.bottomMessageTxt);
                if (!string.IsNullOrWhiteSpace(bottomMessage))
                {
                    parts.Add(bottomMessage);
                }
            }
            if (parts.Count <= 0)
            {
                return null;
            }
            return string.Join(StringTable.d(), parts);
        }

        private string DescribeRewards()
        {
            if (!(controller?.activeOverlay is ContentItemRewardOverlay rewardOverlay))
            {
                return null;
            }
            return DescribeRewardHolder(rewardOverlay.rewardHolder);
        }

        internal static string DescribeRewardHolder(Transform holder)
        {
            if (holder == null)
            {
                return null;
            }
            List<string> labels = new List<string>();
            foreach (ProductItemSummarySlot slot in holder.GetComponentsInChildren<ProductItemSummarySlot>(false))
            {
                // The slot's item is read by reflection. A missing field, or a value of another
                // type, falls back to default(ItemData).
                ItemData item = GetFieldValue(slot, StringTable.lO()) is ItemData data ? data : default(ItemData);
                if (item.itemType == (ItemData.ItemType)(-1))
                {
                    continue;
                }
                int count;
                // A positive stored count takes priority. Otherwise the item's amount is used,
                // with zero or negative amounts counted as one. For example, no stored count and
                // amount 0 gives 1, so the label is used alone. Amount 5 gives the count format
                // with 5.
                if (GetFieldValue(slot, StringTable.lo()) is int storedCount && storedCount > 0)
                {
                    count = storedCount;
                }
                else
                {
                    count = item.amount <= 0 ? 1 : item.amount;
                }
                string label = GetItemLabel(item);
                // A slot that yields no label is left out, count included.
                if (!string.IsNullOrWhiteSpace(label))
                {
                    labels.Add(count > 1 ? string.Format(StringTable.k(), label, count) : label);
                }
            }
            if (labels.Count <= 0)
            {
                return null;
            }
            return string.Join(StringTable.d(), labels);
        }

        private List<Selectable> CollectSelectables()
        {
            List<Selectable> collected = new List<Selectable>();
            if (controller == null)
            {
                return collected;
            }
            // The visited set keeps a button found under both the controller and the active
            // overlay from being added twice.
            HashSet<Selectable> visited = new HashSet<Selectable>();
            Collect(controller.gameObject);
            if (controller.activeOverlay != null)
            {
                Collect(controller.activeOverlay.gameObject);
            }
            return collected.OrderBy(selectable => GetSortKey(selectable.transform)).ToList();

            void Collect(GameObject root)
            {
                if (root == null)
                {
                    return;
                }
                foreach (Button button in root.GetComponentsInChildren<Button>(false))
                {
                    // Buttons inside reward slots are excluded, since the slots already appear in
                    // the summary through DescribeRewardHolder.
                    if (button.isActiveAndEnabled && button.GetComponentInParent<ProductItemSummarySlot>() == null && visited.Add(button))
                    {
                        collected.Add(button);
                    }
                }
            }
        }

        /// <summary>
        /// Label sources are tried in this order: the card display name for type 2 items with a
        /// clientId; a currency name for the four mapped types; the localized contentLocId; the
        /// localized clientId for type 3; and finally a StringTable label per type, with a shared
        /// default.
        /// </summary>
        private static string GetItemLabel(ItemData item)
        {
            if (item.itemType == (ItemData.ItemType)2 && !string.IsNullOrEmpty(item.clientId))
            {
                // Any failure in the card lookup is swallowed, and the item falls through to the
                // later rules.
                try
                {
                    CardDataRow card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                    if (card != null)
                    {
                        return CardTextHelper.GetCardDisplayName(card);
                    }
                }
                catch
                {
                }
            }
            switch (item.itemType)
            {
                case (ItemData.ItemType)1:
                    return ShopLabelText.GetCurrencyName((CurrencyType)2);
                case (ItemData.ItemType)7:
                    return ShopLabelText.GetCurrencyName((CurrencyType)3);
                case (ItemData.ItemType)13:
                    return ShopLabelText.GetCurrencyName((CurrencyType)7);
                case (ItemData.ItemType)0:
                    return ShopLabelText.GetCurrencyName((CurrencyType)1);
            }
            string localized = Localize(item.contentLocId);
            if (localized != null)
            {
                return localized;
            }
            if (item.itemType == (ItemData.ItemType)3)
            {
                string byClientId = Localize(item.clientId);
                if (byClientId != null)
                {
                    return byClientId;
                }
            }
            switch (item.itemType)
            {
                case (ItemData.ItemType)3:
                    return StringTable.lt();
                case (ItemData.ItemType)5:
                    return StringTable.lU();
                case (ItemData.ItemType)9:
                    return StringTable.lu();
                case (ItemData.ItemType)10:
                    return StringTable.lV();
                case (ItemData.ItemType)4:
                    return StringTable.LX();
                case (ItemData.ItemType)11:
                    return StringTable.lv();
                default:
                    return StringTable.lW();
            }
        }

        /// <summary>
        /// Returns null for an empty key, a blank result, or text containing the StringTable
        /// marker, so callers move on to the next label source. Otherwise returns the trimmed text.
        /// </summary>
        private static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            string text = LocalizationManager.Instance?.GetString(key);
            if (string.IsNullOrWhiteSpace(text) || text.Contains(StringTable.a()))
            {
                return null;
            }
            return text.Trim();
        }

        /// <summary>
        /// Type.GetField does not return private fields declared on base classes, so the loop
        /// checks each base type in turn. Returns null when no type declares the field.
        /// </summary>
        private static object GetFieldValue(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the component is missing or inactive in the hierarchy, or has no
        /// TMP_Text on itself or an active child. The text is returned untrimmed.
        /// </summary>
        internal static string GetComponentText(Component component)
        {
            if (component == null || !component.gameObject.activeInHierarchy)
            {
                return null;
            }
            TMP_Text text = component.GetComponent<TMP_Text>() ?? component.GetComponentInChildren<TMP_Text>(false);
            if (text == null)
            {
                return null;
            }
            return text.text;
        }

        /// <summary>
        /// World y dominates the key: each unit of height outweighs 10000 units of x, so higher
        /// buttons come first and x orders buttons at the same height. For example, (100, 50) gives
        /// -499900 and (0, 40) gives -400000, so the first sorts earlier.
        /// </summary>
        private static float GetSortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}
