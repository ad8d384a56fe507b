using System.Collections.Generic;
using System.Text;
using CardDatabase.DataAccess;
using TPCI.Localization;
using TPCI.Shared.Singletons;
using static PokemonTCGLiveAccessibility.Util.CardText;

namespace PokemonTCGLiveAccessibility.Util
{
    /// <summary>Text helpers for the card dex screens.</summary>
    internal static class CardDexText
    {
        /// <summary>
        /// Resolve a localization key; null when the key is empty, the entry is
        /// blank, or the locale marks it "(Missing)".
        /// </summary>
        public static string Loc(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string s = LocalizationManager.Instance?.GetString(id);
            if (string.IsNullOrWhiteSpace(s)) return null;
            // The locale returns placeholder text containing "(Missing)" rather than null for
            // absent entries, so that text is treated as no entry.
            if (s.Contains("(Missing)")) return null;   // locale is missing the entry
            return s.Trim();
        }

        /// <summary>
        /// "Name, N owned[, new][, number X]" for a card stack, from its preferred
        /// display card: TotalOwnedQuantityForSpecificCard for the owned count,
        /// NewFlagStatus for the "new" badge.
        /// </summary>
        public static string CardStackLabel(ArchetypeDBCards stack)
        {
            ICardDataRow did = null;
            try { did = stack.GetPreferredDisplayCard(); } catch { /* */ }

            CardDataRow cdRow = null;
            try { if (did != null) cdRow = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(did.CardID); } catch { /* */ }
            string name;
            // Prefers the database row, which adds the card type. If that lookup throws, it falls
            // back to the raw card ID, then to "Card".
            try { name = cdRow != null ? CardText.NameWithType(cdRow) : stack.LocalizedCardName(); }
            catch { name = did?.CardID ?? "Card"; }

            var parts = new List<string>() { name };
            int owned = 0;
            // Owned stays 0 when there is no display card or the count throws, so the label says
            // "not owned". For example, "Pikachu, Basic Pokémon, 3 owned, new, number 25".
            try { if (did != null) owned = stack.TotalOwnedQuantityForSpecificCard(did.CardID); } catch { /* */ }
            parts.Add(owned > 0 ? $"{owned} owned" : "not owned");
            try { if (stack.NewFlagStatus()) parts.Add("new"); } catch { /* */ }
            try { string num = did?.DisplayCardNumber; if (!string.IsNullOrWhiteSpace(num)) parts.Add("number " + num); } catch { /* */ }
            return string.Join(", ", parts);
        }
    }
}
