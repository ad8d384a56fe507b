using System.Collections.Generic;
using PokemonTCGLiveAccessibility.Navigation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Last-resort English labels and descriptions for controls without readable text of their own.
namespace PokemonTCGLiveAccessibility.Util
{
    internal static class UiLabels
    {
        // Last-resort English names keyed by the GameObject's literal name, for buttons that
        // genuinely have no readable text and no tooltip.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "ExpansionChallengeButton", "Battle Pass" },
            { "QuestBtn", "Quests" },
            { "SettingsButton", "Menu" },
            // Rank tile.
            { "Btn_Rank", "Rank" },
            // Shop product page.
            { "Btn_ProductDetailsPurchase", "Confirm purchase" },
        };

        public static string Friendly(string goName)
        {
            string label;
            // The lookup is an exact, case-sensitive match on the GameObject name.
            return goName != null && Names.TryGetValue(goName, out label) ? label : null;
        }

        // A top nav tab whose PersistentNavButtonGroup reports ON is the page being shown, so the
        // label says so.
        public static string TopNavLabel(Selectable s)
        {
            try
            {
                var group = s.GetComponentInParent<PersistentNavButtonGroup>();
                // The ", selected" suffix is what HubTabShortcuts speaks when the current tab's
                // number is pressed.
                if (group != null && group.IsOn())
                    return KeyboardNavigator.ResolveBaseLabel(s) + ", selected";
            }
            catch { }
            return KeyboardNavigator.DefaultLabel(s);
        }

        // Returns null when no special description applies.
        public static string Describe(Selectable s)
        {
            if (s == null) return null;

            // Rank tile: league, rank and EXP.
            if (s.gameObject.name == "Btn_Rank")
            {
                var status = RankReader.Status();
                // If the rank status is unavailable, the rank tile falls through to the other
                // checks below.
                if (!string.IsNullOrEmpty(status)) return status;
            }

            // Products and expansions are described before the checks further down.
            var prod = s.GetComponentInParent<ShopProductController>();
            // The order of these checks matters. A product inside a collection must be read as the
            // product, not as the collection.
            if (prod != null) return ShopLabels.Product(prod);

            // Expansion tiles: name and cards collected.
            var expansion = s.GetComponentInParent<ExpansionSelection>();
            if (expansion != null)
            {
                int owned = ReadInt(expansion, "ownedCollectionCount");
                int max = ReadInt(expansion, "maxCollectionCount");
                string name = ShopLabels.ExpansionName(expansion);
                string label = string.IsNullOrEmpty(name) ? "Expansion" : name;
                // ReadInt returns -1 when a field is missing, so the count is omitted unless the
                // maximum is positive.
                return max > 0 ? $"{label}, {owned} of {max} cards collected" : label;
            }

            // Collection containers with no text of their own read the collection's title.
            var collection = s.GetComponentInParent<ShopProductCollection>();
            // Only containers whose own children carry no words get the collection title. A button
            // with its own text keeps it.
            if (collection != null
                && s.GetComponentInParent<ShopProductController>() == null
                && !HasLetterTextChild(s))
            {
                return ShopLabels.CollectionTitle(collection) + ", information";
            }

            if (s.GetComponentInParent<ShopPageExpansionsScreen>() != null && !HasLetterTextChild(s))
                return "Choose expansion";

            // Change-format button: first label with a letter in it. Always prefix with subject so
            // "Change format: Standard" isn't misheard as the current format being Standard.
            if (s.GetComponentInParent<ChangeGameModeButton>() != null)
            {
                var first = FirstLetterText(s);
                if (!string.IsNullOrEmpty(first)) return "Change format, " + first;
                return "Change format";
            }

            return null;
        }

        private static string FirstLetterText(Selectable s)
        {
            // Passing false skips inactive children, so hidden labels are never read.
            var texts = s.GetComponentsInChildren<TMP_Text>(false);
            foreach (var t in texts)
                if (HasLetter(t.text)) return t.text.Trim();
            return null;
        }

        private static bool HasLetterTextChild(Selectable s)
        {
            var texts = s.GetComponentsInChildren<TMP_Text>(false);
            foreach (var t in texts)
                if (HasLetter(t.text)) return true;
            return false;
        }

        private static bool HasLetter(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (char.IsLetter(c)) return true;
            return false;
        }

        private static int ReadInt(object o, string field)
        {
            // Only non-public fields declared on the concrete type are found. A public field or
            // one inherited from a base class yields -1.
            var f = o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var v = f?.GetValue(o);
            return v is int i ? i : -1;
        }
    }
}
