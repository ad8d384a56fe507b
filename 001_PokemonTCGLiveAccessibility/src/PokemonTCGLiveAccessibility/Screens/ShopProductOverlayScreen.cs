/*
 * Speaks the shop's product detail overlay and lets the keyboard reach its purchase and odds
 * buttons. A postfix on ShopProductOverlay.OnActivate stores the overlay. The first activation
 * hands the handler to the router, and later ones rebuild and re-announce. Rebuild gives the
 * navigator at most two buttons with a custom label function, then speaks the header and a
 * "Contains" summary of the product's item slots, each named from the card database, a currency
 * word, a localized content id or a fixed word. Tick drops the handler when the overlay goes
 * inactive, and Back closes it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.DataTypes;
using TMPro;
using CardDatabase.DataAccess;
using TPCI.Shared.Singletons;
using TPCI.UI.PlaySubGroups;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// The product detail overlay: its header, every item the product contains, the purchase
    /// button, and the booster-pack odds button when the product has one.
    /// Announce point: the ShopProductOverlay.OnActivate postfix; Tick drops the handler when
    /// the overlay deactivates.
    /// </summary>
    internal sealed class ShopProductOverlayScreen : IScreenHandler
    {
        private static ShopProductOverlayScreen _instance;
        private readonly ScreenRouter _router;
        private readonly KeyboardNavigator _nav;
        private ShopProductOverlay _overlay;
        private bool _active;
        /// <summary>
        /// Set anew by every ActionButtons call; OverlayLabel compares against it by reference.
        /// </summary>
        private Button _boosterOddsButton;

        public string Name => "Product";

        public ShopProductOverlayScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _nav = new KeyboardNavigator(router.Speech) { AllowTab = false };
            _nav.OnBack = Close;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new ShopProductOverlayScreen(router);
            MethodInfo activate = AccessTools.Method(typeof(ShopProductOverlay), "OnActivate",
                System.Type.EmptyTypes);
            if (activate == null)
            {
                Log.Error("ShopProductOverlayScreen: could not resolve ShopProductOverlay.OnActivate");
                return;
            }
            harmony.Patch(activate,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ShopProductOverlayScreen), "Activate_Postfix")));
            Log.Info("ShopProductOverlayScreen installed");
        }

        private static void Activate_Postfix(ShopProductOverlay __instance)
        {
            if (_instance == null) return;
            _instance._overlay = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else _instance.Rebuild(announce: true);
        }

        public void OnEnter() => Rebuild(announce: true);
        public void OnResume() => Rebuild(announce: true);
        public void OnExit() { }
        public void RespeakAll() => Rebuild(announce: true);

        public string StateSignature()
            => _overlay == null ? "Product|dead" : $"Product|{_nav.Index}|{_nav.Count}";

        public void Tick()
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy)
            {
                // Resetting _active lets the next activation go through the router again.
                _active = false;
                _router.Deactivate(this);
                _overlay = null;
                return;
            }
            if (!Application.isFocused) return;
            _nav.Tick();
        }

        /// <summary>Closes through the group controller's own Deactivate.</summary>
        private void Close()
        {
            if (_overlay != null) ((HUBGroupController)_overlay).Deactivate();
        }

        private void Rebuild(bool announce)
        {
            if (_overlay == null || !_overlay.gameObject.activeInHierarchy) return;
            var actions = ActionButtons();
            // OverlayLabel is passed so the odds button gets its own name while the purchase
            // button keeps the default label.
            _nav.SetItems(actions, OverlayLabel);
            _nav.AllowHorizontal = true;
            // Both arrow axes move between the buttons.
            _nav.AllowVertical = true;
            if (!announce) return;

            string header = HeaderLabel();
            _router.Speech.Say(string.IsNullOrWhiteSpace(header) ? Name : header, interrupt: true);
            string contents = ContentsSummary();
            // The summary queues behind the header; when empty, nothing is spoken for it.
            if (!string.IsNullOrWhiteSpace(contents)) _router.Speech.Say(contents, interrupt: false);
            // The first button's announcement follows the header and summary rather than
            // interrupting them.
            if (actions.Count > 0) _nav.FocusFirst(announce: true, interruptPrior: false);
            Log.Info($"ShopProductOverlay: {header} | {contents} | {actions.Count} buttons");
        }

        /// <summary>
        /// Purchase plus booster odds, active and enabled only. The odds button is remembered so
        /// it can be given its own label.
        /// </summary>
        private List<Selectable> ActionButtons()
        {
            var list = new List<Selectable>();
            // Cleared first so a button from an earlier rebuild cannot keep the special label.
            _boosterOddsButton = null;
            if (_overlay == null) return list;

            Button buy = _overlay.productHeader != null ? _overlay.productHeader.purchaseButton : null;
            if (buy != null && buy.isActiveAndEnabled) list.Add(buy);

            var oddsRoot = _overlay.boosterButton;
            if (oddsRoot != null && oddsRoot.activeInHierarchy)
            {
                // A Button on the odds root is preferred; otherwise the first active child Button
                // is used.
                Button odds = oddsRoot.GetComponent<Button>() ?? oddsRoot.GetComponentInChildren<Button>(false);
                if (odds != null && odds.isActiveAndEnabled)
                {
                    _boosterOddsButton = odds;
                    list.Add(odds);
                }
            }
            return list;
        }

        private string OverlayLabel(Selectable s)
        {
            if (_boosterOddsButton != null && s == _boosterOddsButton) return "Booster pack odds";
            return KeyboardNavigator.DefaultLabel(s);
        }

        private string HeaderLabel()
            => _overlay != null && _overlay.productHeader != null
                ? ShopLabels.Product(_overlay.productHeader)
                : null;

        /// <summary>
        /// "Contains" list: one entry per active ProductItemSummarySlot with its count,
        /// named through ItemName.
        /// </summary>
        private string ContentsSummary()
        {
            // An empty string means no summary, which Rebuild skips.
            if (_overlay == null || _overlay.productItemHolder == null) return "";
            var slots = _overlay.productItemHolder.GetComponentsInChildren<ProductItemSummarySlot>(false);
            if (slots == null || slots.Length == 0) return "";
            var parts = new List<string>();
            foreach (var slot in slots)
            {
                // A missing or mistyped field yields a default ItemData; slots whose item type is
                // None are skipped.
                ItemData item = ReadFieldObj(slot, "currentItem") is ItemData d ? d : default;
                if (item.itemType == ItemData.ItemType.None) continue;
                // Count comes from the slot's numberOfItems when positive, else the item's amount
                // when positive, else 1. For example, numberOfItems 0 with amount 3 gives "booster
                // pack times 3", and a count of 1 gives the name alone.
                int shown = ReadFieldObj(slot, "numberOfItems") is int n && n > 0
                    ? n
                    : (item.amount > 0 ? item.amount : 1);
                string name = ItemName(item);
                if (string.IsNullOrWhiteSpace(name)) continue;
                parts.Add(shown > 1 ? $"{name} times {shown}" : name);
            }
            return parts.Count > 0 ? "Contains " + string.Join(", ", parts) : "";
        }

        private static string ItemName(ItemData item)
        {
            // A failed card lookup or an exception falls through to the type-based names below.
            if (item.itemType == ItemData.ItemType.Card && !string.IsNullOrEmpty(item.clientId))
            {
                try
                {
                    var card = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(item.clientId);
                    if (card != null) return CardText.NameWithType(card);
                }
                catch { }
            }
            // Currency items use ShopLabels words and never consult contentLocId.
            switch (item.itemType)
            {
                case ItemData.ItemType.Coin: return ShopLabels.CurrencyWord(CurrencyType.Coins);
                case ItemData.ItemType.PrismBundle: return ShopLabels.CurrencyWord(CurrencyType.PrismBundle);
                case ItemData.ItemType.PrismStar: return ShopLabels.CurrencyWord(CurrencyType.PrismStar);
                case ItemData.ItemType.Currency: return ShopLabels.CurrencyWord(CurrencyType.CurrencyHighTier);
            }
            // Other types try their localized content id before the fixed fallback words.
            string bundled = Loc(item.contentLocId);
            if (bundled != null) return bundled;
            switch (item.itemType)
            {
                case ItemData.ItemType.Booster: return "booster pack";
                case ItemData.ItemType.Emblem: return "coin";
                case ItemData.ItemType.Sleeve: return "card sleeve";
                case ItemData.ItemType.DeckBox: return "deck box";
                case ItemData.ItemType.Deck: return "deck";
                case ItemData.ItemType.Avatar: return "avatar item";
                case ItemData.ItemType.BLABBox: return "Build and Battle box";
                case ItemData.ItemType.Feature: return "feature";
                default: return "item";
            }
        }

        private static string Loc(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string s = TPCI.Localization.LocalizationManager.Instance?.GetString(id);
            // A blank result or one containing "(Missing)" counts as no translation, so the
            // fallback words are used.
            return string.IsNullOrWhiteSpace(s) || s.Contains("(Missing)") ? null : s;
        }

        /// <summary>Field lookup that walks base classes.</summary>
        private static object ReadFieldObj(object instance, string name)
        {
            // Walks base types because private fields on a base class are not found from the
            // derived type; the nearest declaration wins.
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                var fi = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(instance);
            }
            return null;
        }
    }
}
