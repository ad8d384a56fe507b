/*
 * Makes the shop product detail overlay usable by speech through a postfix on
 * ShopProductOverlay.Activate, using the same push-once, refresh-later cycle. The menu holds up to
 * two buttons: the header's purchase button and a button found under the booster root.
 * StatusForControl gives the booster button its own label. On announce it speaks the product
 * label, then queues a cost line built from the item summary slots, whose data and amount fields
 * are read by reflection. Back deactivates the overlay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using TPCI.Localization;
using SharedLogicUtils.source.DataTypes;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>
    /// Accessibility for the shop product detail overlay.
    /// The panel behind the overlay is intentionally omitted.
    /// </summary>
    internal sealed class ShopProductOverlayAnnouncer : INamedTarget
    {
        public string Name => Strings.PackOpenShop_OverlayName;

        private static ShopProductOverlayAnnouncer instance;
        private readonly ScreenManager state;
        private readonly GridNavigator menu;

        private ShopProductOverlay activeOverlay;
        private bool patchesApplied;
        /// <summary>
        /// Despite its name, this holds the booster-root button, not the header's purchase button,
        /// and StatusForControl compares against it.
        /// </summary>
        private Button purchaseButton;

        public ShopProductOverlayAnnouncer(ScreenManager state)
        {
            this.state = state;
            instance = this;
            this.menu = new GridNavigator(state.Speech) { AllowTab = false };
            // Back calls Deactivate on the overlay.
            menu.OnBack = CloseOverlay;
        }

        public static void Install(HarmonyLib.Harmony harmony, ScreenManager state)
        {
            new ShopProductOverlayAnnouncer(state);
            // Type.EmptyTypes selects the parameterless Activate.
            var activateMethod = AccessTools.Method(typeof(ShopProductOverlay), "Activate", Type.EmptyTypes);
            if (activateMethod == null)
            {
                FileLogger.LogError(Strings.A11y_PackOpenShopActivateMissing);
                return;
            }
            harmony.Patch(
                activateMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ShopProductOverlayAnnouncer), nameof(Activate_Postfix))));
            FileLogger.Log(Strings.A11y_PackOpenShopPatched);
        }

        private static void Activate_Postfix(ShopProductOverlay __instance)
        {
            if (instance == null) return;
            // Whichever overlay activated last becomes the active one, even if another is already
            // shown.
            instance.activeOverlay = __instance;
            if (!instance.patchesApplied)
            {
                instance.patchesApplied = true;
                instance.state.Push(instance);
                return;
            }
            instance.Refresh(announce: true);
        }

        public void Activate() => Refresh(announce: true);
        public void Focus() => Refresh(announce: true);
        public void Enter() { }
        public void Exit() => Refresh(announce: true);

        public string GetDescription()
        {
            if (activeOverlay == null)
                return Strings.Status_WindowNotRecognized;
            // The status gives the menu position and item count.
            return string.Format(Strings.PackOpenShop_Status, menu.Index, menu.Count);
        }

        public void Reset()
        {
            // Removes and clears everything once the overlay is gone or inactive, so the next
            // Activate pushes again.
            if (activeOverlay == null || !activeOverlay.gameObject.activeInHierarchy)
            {
                patchesApplied = false;
                state.Remove(this);
                activeOverlay = null;
                return;
            }

            if (!Application.isFocused) return;
            menu.ResetPosition();
        }

        private void CloseOverlay()
        {
            if (activeOverlay != null)
                activeOverlay.Deactivate();
        }

        private void Refresh(bool announce)
        {
            if (activeOverlay == null || !activeOverlay.gameObject.activeInHierarchy)
                return;

            var selectables = BuildSelectables();
            // StatusForControl describes each item as focus moves.
            menu.SetItems(selectables, StatusForControl);
            menu.AllowHorizontal = true;
            menu.AllowVertical = true;

            if (!announce) return;

            string info = BuildInfoText();
            // The product label interrupts current speech, or the Name is used when the label is
            // blank. The price is then queued without interrupting, so it follows.
            state.Speech.Say(string.IsNullOrWhiteSpace(info) ? Name : info, interrupt: true);
            string price = BuildPriceText();
            if (!string.IsNullOrWhiteSpace(price))
                state.Speech.Say(price, interrupt: false);

            if (selectables.Count > 0)
                menu.MoveHorizontal(true, false);
            FileLogger.Log(string.Format(Strings.A11y_PackOpenShopSnapshot, info, price, selectables.Count));
        }

        private List<Selectable> BuildSelectables()
        {
            var selectables = new List<Selectable>();
            // Cleared before rebuilding, so a button from an earlier refresh can never match in
            // StatusForControl.
            purchaseButton = null;
            if (activeOverlay == null)
                return selectables;

            var header = activeOverlay.productHeader;
            var buy = header != null ? header.purchaseButton : null;
            // The header button is added first, which makes it the first item when it is active
            // and enabled.
            if (buy != null && buy.isActiveAndEnabled)
                selectables.Add(buy);

            var boosterRoot = activeOverlay.boosterButton;
            bool boosterVisible = boosterRoot != null && boosterRoot.activeInHierarchy;
            if (boosterVisible)
            {
                // Uses a Button on the booster root itself, otherwise the first active Button
                // among its children.
                var second = boosterRoot.GetComponent<Button>() ?? boosterRoot.GetComponentInChildren<Button>(false);
                if (second != null && second.isActiveAndEnabled)
                {
                    purchaseButton = second;
                    selectables.Add(second);
                }
            }

            return selectables;
        }

        private string StatusForControl(Selectable selectable)
        {
            // Only the booster button gets the buy-more label. Every other control uses the
            // navigator's default description.
            if (purchaseButton != null && selectable == purchaseButton)
                return Strings.PackOpenShop_BuyMore;
            return GridNavigator.DescribeSelectable(selectable);
        }

        private string BuildInfoText()
        {
            var header = activeOverlay != null ? activeOverlay.productHeader : null;
            if (header == null) return null;
            return ShopLabelText.GetShopProductLabel(header);
        }

        private string BuildPriceText()
        {
            // A missing overlay or item holder reports no cost rather than null.
            if (activeOverlay == null || activeOverlay.productItemHolder == null)
                return Strings.PackOpenShop_NoCost;

            // Only active slots are read, and having none also means no cost.
            var slots = activeOverlay.productItemHolder.GetComponentsInChildren<ProductItemSummarySlot>(false);
            if (slots == null || slots.Length == 0)
                return Strings.PackOpenShop_NoCost;

            var named = new List<string>();
            foreach (var slot in slots)
            {
                object dataObj = GetField(slot, "data");
                ItemData data = dataObj is ItemData slotData ? slotData : default;
                // Slots whose item type is NONE add nothing to the cost.
                if (data.itemType == ItemData.ItemType.NONE)
                    continue;
                object amountObj = GetField(slot, "amount");
                int amount = amountObj is int slotAmount ? slotAmount : 0;
                // The amount comes from the slot, then from the item data, and otherwise defaults
                // to 1. For example, a slot amount of 0 and a data amount of 3 give 3, and both at
                // 0 give 1. A quantity is shown only when it is above 1.
                if (amount <= 0)
                    amount = data.amount > 0 ? data.amount : 1;

                string name = DescribeItemData(data);
                if (!string.IsNullOrWhiteSpace(name))
                    named.Add(amount > 1 ? string.Format(Strings.PackOpenShop_CostQuantity, name, amount) : name);
            }

            // When no slot produced a name, the no-cost string is returned instead of an empty
            // prefix.
            if (named.Count == 0)
                return Strings.PackOpenShop_NoCost;
            return Strings.PackOpenShop_CostPrefix + string.Join(Strings.CommaSeparator, named);
        }

        private static string DescribeItemData(ItemData data)
        {
            // A card is looked up by client id first; any exception is swallowed, and the name
            // falls through to the generic paths.
            if (data.itemType == ItemData.ItemType.CARD && !string.IsNullOrEmpty(data.clientId))
            {
                try
                {
                    var card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(data.clientId);
                    if (card != null)
                        return CardTextHelper.GetCardDisplayName(card);
                }
                catch { }
            }

            // Currency item types map straight to their currency names, so no localization lookup
            // is done for them.
            switch (data.itemType)
            {
                case ItemData.ItemType.COIN:
                    return ShopLabelText.GetCurrencyName(CurrencyType.COIN);
                case ItemData.ItemType.GEM:
                    return ShopLabelText.GetCurrencyName(CurrencyType.GEM);
                case ItemData.ItemType.KEYSTONE:
                    return ShopLabelText.GetCurrencyName(CurrencyType.KEYSTONE);
                case ItemData.ItemType.PERSONA:
                    return ShopLabelText.GetCurrencyName(CurrencyType.PERSONA);
            }

            // Next comes the localized content id. After that, a fixed name for known item types
            // is used, and the generic item name is the last resort.
            string named = LocalizedText(data.contentLocId);
            if (named != null)
                return named;

            switch (data.itemType)
            {
                case ItemData.ItemType.BOOSTER_PACK:
                    return Strings.StoreItem_BoosterPackName;
                case ItemData.ItemType.CARD_SLEEVE:
                    return Strings.StoreItem_CardSleeveName;
                case ItemData.ItemType.COINS_GIVEN:
                    return Strings.StoreItem_PieceOfSilverName;
                case ItemData.ItemType.COSMETIC:
                    return Strings.StoreItem_CosmeticName;
                case ItemData.ItemType.MATCH_TILE:
                    return Strings.StoreItem_AvatarName;
                case ItemData.ItemType.PENNY:
                    return Strings.StoreItem_ShinyPennyName;
                case ItemData.ItemType.SURPRISE:
                    return Strings.StoreItem_SurpriseBagName;
                case ItemData.ItemType.DECK_BOX:
                    return Strings.StoreItem_DeckBoxName;
            }

            return Strings.StoreItem_ItemName;
        }

        private static string LocalizedText(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            string value = LocalizationManager.Instance?.GetString(key);
            // Blank values, and values carrying the missing-localization marker, return null so
            // that the fallback names take over.
            if (string.IsNullOrWhiteSpace(value) || value.Contains(Strings.StoreItem_LocalizationMissingPrefix))
                return null;
            return value;
        }

        private static object GetField(object instance, string name)
        {
            // Same base-type walk as the other reflection helper, but it returns the raw value, or
            // null when no type in the chain declares the field.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                    return f.GetValue(instance);
            }
            return null;
        }
    }
}
