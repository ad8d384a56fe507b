/*
 * Builds spoken labels for shop UI: a product's name, price and stock, an expansion's localized
 * name, and a product collection's title. Text comes first from on-screen LocText fields with
 * rich-text tags stripped. It then falls back to the item set database, the localization table,
 * and offerings cached by the client SDK. Private fields are read by reflection up the type
 * hierarchy. Many lookups sit in try/catch, so a label loses parts or becomes a generic word
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SharedLogicUtils.source.DataTypes;
using TPCI.Localization;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

// Focus labels for shop products, product collections and expansion tiles.
namespace PokemonTCGLiveAccessibility.Util
{
    internal static class ShopLabels
    {
        public static string ProductLabel(Selectable s)
        {
            if (s == null) return null;
            // The search goes upward from the focused control, so any child of a product tile
            // resolves to that product.
            var prod = s.GetComponentInParent<ShopProductController>();
            return prod != null ? Product(prod) : null;
        }

        // Name, price, stock.
        public static string Product(ShopProductController product)
        {
            var parts = new List<string>(3);

            var name = ProductName(product);
            if (!string.IsNullOrWhiteSpace(name)) parts.Add(name);

            var price = ProductPrice(product);
            if (!string.IsNullOrWhiteSpace(price)) parts.Add(price);

            var stock = ProductAvailability(product);
            if (!string.IsNullOrWhiteSpace(stock)) parts.Add(stock);

            // Empty parts are dropped. Example: name "Booster", price "100 Crystals" and unlimited
            // stock give "Booster, 100 Crystals". With nothing readable the label is "Product".
            return parts.Count > 0 ? string.Join(", ", parts) : "Product";
        }

        public static string ExpansionName(ExpansionSelection expansion)
        {
            string id;
            try { id = expansion.expansionId; } catch { return null; }
            if (string.IsNullOrEmpty(id)) return null;

            // Lower-case key first, then the id as given; the first that resolves to real text wins.
            foreach (var key in new[] { "tcg_" + id.ToLowerInvariant(), "tcg_" + id })
            {
                var s = Loc(key);
                // A result with no letters, or one equal to the raw id, counts as the key echoing
                // back rather than a real name.
                if (s != null && HasLetter(s) && !s.Equals(id, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            return null;
        }

        public static string CollectionTitle(Component collection)
        {
            var title = Clean(ReadField<LocText>(collection, "titleText"));
            // A title with no letters, empty or digits only, falls back to "Products".
            return HasLetter(title) ? title : "Products";
        }

        private static string ProductName(ShopProductController product)
        {
            var title = Clean(product.titleText);
            if (HasLetter(title)) return title;

            // No readable title: fall back to the item set's name.
            var itemSetId = SafeItemSetId(product);
            if (string.IsNullOrEmpty(itemSetId)) return null;

            try
            {
                var db = ManagerSingleton<ItemSetDatabaseManager>.instance;
                ItemSet set;
                if (db != null && db.ItemSets.TryGetValue(itemSetId, out set))
                {
                    var loc = Loc(set.nameLocId);
                    if (loc != null) return loc;
                }
            }
            catch { }

            // Last resort: localize the id itself, or else speak the raw id.
            return Loc(itemSetId) ?? itemSetId;
        }

        // A bare number gets the offering's currency word after it.
        private static string ProductPrice(ShopProductController product)
        {
            var raw = Clean(product.costTxt);
            if (string.IsNullOrEmpty(raw)) return null;
            // Text that already holds words or symbols, such as "Free" or "$4.99", is spoken as
            // shown.
            if (!LooksLikePlainNumber(raw)) return raw;

            var currency = CurrencyWordForOffering(SafeItemSetId(product));
            // Example: "1,200" for a crystal offering becomes "1,200 Crystals", or the localized
            // word. With no currency found, the bare number stays.
            return string.IsNullOrEmpty(currency) ? raw : $"{raw} {currency}";
        }

        private static string ProductAvailability(ShopProductController product)
        {
            try
            {
                var reference = ReadField<ItemSetReference>(product, "_itemSetReference");
                // A missing reference or unlimited stock gives "", which Product drops.
                if (reference == null || reference.IsUnlimited()) return "";

                int available = reference.GetAvailableCount();
                // Zero or a negative count reads as "sold out".
                return available <= 0 ? "sold out" : $"{available} available";
            }
            catch { return ""; }
        }

        private static string CurrencyWordForOffering(string itemSetId)
        {
            if (string.IsNullOrEmpty(itemSetId)) return "";

            RainierShopOffering offering = default;
            try
            {
                if (!RainierClientSDK.source.Commerce.Commerce.TryGetCachedShopOffering(itemSetId, out offering))
                    return "";

                var prices = offering.PriceEntry;
                if (prices == null || prices.Count == 0) return "";

                // Prefer another currency over Keys when there is one.
                var price = prices.First();
                // Keys are passed over only when a second entry exists. A lone Keys price still
                // reads as Keys.
                if (price.Key == CurrencyType.CURRENCY_TYPE_KEYS && prices.Count > 1)
                    price = prices.ElementAt(1);

                return CurrencyWord(price.Key);
            }
            catch { return ""; }
        }

        public static string CurrencyWord(CurrencyType type)
        {
            switch (type)
            {
                case CurrencyType.CURRENCY_TYPE_CRYSTALS: return Loc("currency_crystals") ?? "Crystals";
                case CurrencyType.CURRENCY_TYPE_CREDITS: return Loc("currency_credits") ?? "Credits";
                case CurrencyType.CURRENCY_TYPE_TOKENS: return Loc("currency_tokens") ?? "Tokens";
                case CurrencyType.CURRENCY_TYPE_KEYS: return Loc("currency_keys") ?? "Keys";
                case CurrencyType.CURRENCY_TYPE_COINS: return Loc("currency_coins") ?? "Coins";
                // An unknown currency gives "", so ProductPrice keeps the bare number.
                default: return "";
            }
        }

        private static string SafeItemSetId(ShopProductController p)
        {
            try { return p.GetItemSetID() ?? ""; } catch { return ""; }
        }

        private static string Loc(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            // "(Missing)" text counts as unresolved.
            var s = LocalizationManager.Instance?.GetString(id);
            if (string.IsNullOrWhiteSpace(s) || s.Contains("(Missing)")) return null;

            return StripTags(s).Trim();
        }

        private static string Clean(LocText t)
        {
            if (t == null) return "";
            var s = t.CurrentText;
            return string.IsNullOrWhiteSpace(s) ? "" : StripTags(s).Trim();
        }

        // Digits with only separators and spaces between them.
        private static bool LooksLikePlainNumber(string s)
        {
            bool sawDigit = false;
            foreach (var c in s)
            {
                if (char.IsDigit(c)) { sawDigit = true; continue; }
                // The non-breaking space allows grouped numbers such as "1 200". Input like "1.2k"
                // fails on 'k', and input made only of separators returns false.
                if (c == '.' || c == ',' || c == ' ' || c == '\u00A0') continue;
                return false;
            }
            return sawDigit;
        }

        private static bool HasLetter(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (var c in s)
                if (char.IsLetter(c)) return true;
            return false;
        }

        private static string StripTags(string s)
        {
            // Without any '<' the string is returned untouched, skipping the copy.
            if (s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (var c in s)
            {
                // Everything from '<' through the next '>' is dropped, so "<b>Pack</b>" becomes
                // "Pack". An unclosed '<' drops the rest of the string.
                if (c == '<') inTag = true;
                else if (c == '>') inTag = false;
                else if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                // Each class up to the root is searched, so private fields declared on a base
                // class are found. A field of another type yields null through 'as'.
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance) as T;
            }
            return null;
        }
    }
}
