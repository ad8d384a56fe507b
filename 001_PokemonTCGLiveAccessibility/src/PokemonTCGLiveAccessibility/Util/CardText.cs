/*
 * Turns card database rows into the words a screen reader speaks: a name with its card type,
 * rarity and print variant, the set name, stat and attack lines, prize and ACE SPEC rule lines,
 * and text with energy tokens or sprite tags replaced by words. Localized strings come from
 * LocalizationManager, and any result containing "(Missing)" is rejected and has its markup
 * stripped before use. Most lookups catch their own exceptions and return null or an empty list,
 * so callers can leave that part out. NameTypeRarity combines NameWithType with RarityWithVariant,
 * and DetailLines builds on SpecialRuleLines and EnergyCostWords.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using CardDatabase.DataAccess;
using CardDatabase.DataAccess.CardFormat;
using TPCI.Localization;
using TPCI.Shared.Singletons;

namespace PokemonTCGLiveAccessibility.Util
{
    /// <summary>Assorted card-string formatting helpers shared across screens.</summary>
    internal static class CardText
    {
        /// <summary>A card's name plus what it is ("Name, Basic Pokémon").</summary>
        public static string NameWithType(CardDataRow row)
        {
            // A null row or an empty localized name still yields the word "card", so the label is
            // never empty.
            if (row == null) return "card";
            string name = row.LocalizedCardName;
            if (string.IsNullOrEmpty(name)) name = "card";

            string type = TypeLabel(row);
            // Example: "Pikachu" with stage Basic gives "Pikachu, Basic Pokémon". A card that is
            // not a Pokémon and whose category is neither Trainer nor Energy has an empty type and
            // keeps just its name.
            return type.Length > 0 ? name + ", " + type : name;
        }

        /// <summary>How a card is categorised: stage + "Pokémon", "Trainer" or "Energy".</summary>
        private static string TypeLabel(CardDataRow row)
        {
            if (row.IsPokemonCard())
            {
                // the stage is compared by its enum name
                string stage;
                // A stage name outside the three listed leaves the stage empty, so the label is
                // plain "Pokémon".
                switch (row.CardStage.ToString())
                {
                    case "Basic": stage = "Basic "; break;
                    case "Stage1": stage = "Stage 1 "; break;
                    case "Stage2": stage = "Stage 2 "; break;
                    default: stage = ""; break;
                }
                return stage + "Pokémon";
            }
            switch (row.Category)
            {
                case CardCategory.Trainer: return "Trainer";
                case CardCategory.Energy_Card: return "Energy";
                default: return "";
            }
        }

        /// <summary>
        /// A card as "Name, type, rarity, variant"; the rarity/variant part is left
        /// out when the card carries neither.
        /// </summary>
        public static string NameTypeRarity(CardDataRow row)
        {
            string name = NameWithType(row);
            string rv = RarityWithVariant(row);
            // The rarity/variant part is appended only when it is non-empty, giving for example
            // "Name, Trainer, rarity, reverse holo".
            return string.IsNullOrEmpty(rv) ? name : name + ", " + rv;
        }

        /// <summary>The print's localized rarity; null when the card has none.</summary>
        public static string RarityName(ICardDataRow row)
        {
            try
            {
                string code = row?.Rarity?.LocRarityCode;
                if (string.IsNullOrWhiteSpace(code)) return null;
                code = code.Trim();
                // A code that already starts with "tcg_" is used as the key. Otherwise it is tried
                // as "tcg_rarity_" plus the lower-cased code, then as the raw code. Example:
                // "Rare" tries "tcg_rarity_rare" and then "Rare".
                string[] keys = code.StartsWith("tcg_")
                    ? new[] { code }
                    : new[] { "tcg_rarity_" + code.ToLowerInvariant(), code };
                foreach (var key in keys)
                {
                    string v = LocalizationManager.Instance?.GetString(key);
                    // An entry that is blank, marked "(Missing)", or empty after stripping moves
                    // on to the next key.
                    if (!string.IsNullOrWhiteSpace(v) && !v.Contains("(Missing)"))
                    {
                        string t = StripFormatting(v);
                        if (t.Length > 0) return t;
                    }
                }
            }
            catch { /* */ }
            // Reached when no key gives usable text or when a lookup threw.
            return null;
        }

        private static string StripFormatting(string s)
        {
            // Placeholders like "{0}" and rich-text tags each become a space, then runs of
            // whitespace collapse and the ends are trimmed, so "<b>Rare</b> {0}" becomes "Rare".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\{\d+\}", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", " ");
            return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The set name: `CardSetID` run through the "tcg_{setid}" localization key.
        /// Falls back to the set code itself when the locale is missing the entry.
        /// </summary>
        public static string SetName(ICardDataRow row)
        {
            try
            {
                string code = row?.CardSetID;
                if (string.IsNullOrWhiteSpace(code)) return null;
                code = code.Trim();
                // The set code is lower-cased into the key: set code "ABC" looks up "tcg_abc".
                string key = "tcg_" + code.ToLowerInvariant();
                string v = LocalizationManager.Instance?.GetString(key);
                if (!string.IsNullOrWhiteSpace(v) && !v.Contains("(Missing)"))
                {
                    string t = StripFormatting(v);
                    if (t.Length > 0) return t;
                }
                // An unusable localized string falls back to the trimmed set code, so null comes
                // back only for a blank code or a thrown exception.
                return code;
            }
            catch { /* */ }
            return null;
        }

        public static string VariantName(ICardDataRow row)
        {
            if (row == null) return null;
            try
            {
                var v = row.CardVariant;
                // The flags are checked in this order and the first match wins, so a print that
                // carries several of them is named by the earliest one. A print with none of them
                // returns null.
                if (v.HasFlag(CardDatabase.DataAccess.CardVariant.MasterBallReverse)) return "Master Ball pattern";
                if (v.HasFlag(CardDatabase.DataAccess.CardVariant.PokeBallReverse)) return "Poké Ball pattern";
                if (v.HasFlag(CardDatabase.DataAccess.CardVariant.Reverse)) return "reverse holo";
                if (v.HasFlag(CardDatabase.DataAccess.CardVariant.Art)) return "alternate art";
            }
            catch { /* */ }
            return null;
        }

        public static string RarityWithVariant(ICardDataRow row)
        {
            string rarity = RarityName(row);
            string variant = VariantName(row);
            // Either part may be null. The result is the rarity alone, the variant alone, both
            // joined with a comma, or null when neither exists.
            if (string.IsNullOrEmpty(rarity)) return variant;
            if (!string.IsNullOrEmpty(variant)) return rarity + ", " + variant;
            return rarity;
        }

        public static List<string> DetailLines(CardDataRow row)
        {
            var lines = new List<string>();
            if (row == null) return lines;

            if (row.IsPokemonCard())
            {
                lines.Add($"{row.HP} hit points");
                string type = string.IsNullOrEmpty(row.CardTyping) ? "none" : row.CardTyping;
                // Weakness reads as type "times" amount and resistance as type "minus" amount (for
                // example "Fire times 2"), or "none" when the type field is empty.
                string weak = string.IsNullOrEmpty(row.WeaknessType) ? "none" : $"{row.WeaknessType} times {row.WeaknessAmount}";
                string resist = string.IsNullOrEmpty(row.ResistanceType) ? "none" : $"{row.ResistanceType} minus {row.ResistanceAmount}";
                lines.Add($"Type {type}. Weakness {weak}. Resistance {resist}. Retreat cost {row.RetreatCost}");
            }

            // Rule lines come after the stat lines and before the action lines.
            lines.AddRange(SpecialRuleLines(row));

            foreach (CardDataRow.ActionInfo a in row.GetActionInfos())
            {
                if (a == null) continue;
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(a.LocalizedName)) parts.Add(a.LocalizedName);
                string cost = EnergyCostWords(a.Cost);
                // an action with no cost has no cost to speak at all
                if (cost.Length > 0) parts.Add(cost);
                if (!string.IsNullOrEmpty(a.Damage)) parts.Add(a.Damage + " damage");
                string s = string.Join(", ", parts);
                // The description follows the name, cost and damage after a period, or stands
                // alone. Example: name "Tackle", cost "C", damage "10" and no description gives
                // "Tackle, cost 1 Colorless, 10 damage".
                if (!string.IsNullOrEmpty(a.LocalizedDescription)) s = s.Length > 0 ? s + ". " + a.LocalizedDescription : a.LocalizedDescription;
                // An action with no name, cost, damage or description adds no line.
                if (s.Length > 0) lines.Add(s);
            }
            return lines;
        }

        /// <summary>
        /// Rule lines from the card's format flags: the ACE SPEC deck-building rule
        /// and, for a multi-Prize Pokémon, its knock-out value. A given
        /// prizeValueOverride replaces the value worked out from the flags.
        /// </summary>
        public static List<string> SpecialRuleLines(ICardDataRow row, int? prizeValueOverride = null)
        {
            var lines = new List<string>();
            if (row == null) return lines;
            try
            {
                // Without a format flag provider the ACE SPEC line is skipped and the prize value
                // falls back to 1.
                var flags = ManagerSingleton<CardFormatManager>.instance?.FormatFlagsProvider;
                var f = row.CardFormatFlags;
                if (flags != null && f.HasFlag(flags.ACESPEC))
                    lines.Add("ACE SPEC. You can have only 1 ACE SPEC card in your deck.");

                // Prize tiers: VMAX, TagTeam, VUNION or MegaEvolutionEx flags give 3; ex, EX, V,
                // VSTAR or GX give 2; anything else gives 1. An override of 1 suppresses the
                // knock-out line, and an override of 3 adds it whatever the flags say.
                int prizes = prizeValueOverride ?? (flags == null ? 1
                    : f.HasFlag(flags.VMAX) || f.HasFlag(flags.TagTeam) || f.HasFlag(flags.VUNION) || f.HasFlag(flags.MegaEvolutionEx) ? 3
                    : f.HasFlag(flags.ex) || f.HasFlag(flags.EX) || f.HasFlag(flags.V) || f.HasFlag(flags.VSTAR) || f.HasFlag(flags.GX) ? 2
                    : 1);
                // A single-prize card adds no knock-out line.
                if (prizes >= 2)
                    lines.Add($"When this Pokémon is Knocked Out, your opponent takes {prizes} Prize cards.");
            }
            catch { /* */ }
            // If an exception is thrown, whatever lines were added before it are still returned.
            return lines;
        }

        /// <summary>Energy letters of a cost counted → "cost 2 Colorless, 1 Water".</summary>
        private static string EnergyCostWords(string cost)
        {
            if (string.IsNullOrEmpty(cost)) return "";
            var counts = new Dictionary<char, int>();
            // R=Fire G=Grass W=Water L=Lightning P=Psychic F=Fighting D=Darkness M=Metal Y=Fairy N=Dragon C=Colorless
            foreach (char c in cost)
            {
                // Only the eleven energy letters count. Any other character is ignored, and a cost
                // made only of such characters returns an empty string.
                if ("RGWLPFDMYNC".IndexOf(c) < 0) continue;
                // Example: "CCW" counts C twice and W once, giving "cost 2 Colorless, 1 Water".
                counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return "";
            var parts = new List<string>();
            foreach (var kv in counts) parts.Add($"{kv.Value} {EnergyName(kv.Key)}");
            return "cost " + string.Join(", ", parts);
        }

        private static string EnergyName(char c)
        {
            switch (c)
            {
                case 'R': return "Fire";
                case 'G': return "Grass";
                case 'W': return "Water";
                case 'L': return "Lightning";
                case 'P': return "Psychic";
                case 'F': return "Fighting";
                case 'D': return "Darkness";
                case 'M': return "Metal";
                case 'Y': return "Fairy";
                case 'N': return "Dragon";
                case 'C': return "Colorless";
                default: return "energy";
            }
        }

        /// <summary>TMP sprite tags (&lt;sprite name="x"&gt;); the name is looked up in <see cref="IconWords"/>.</summary>
        private static readonly Regex SpriteIconRegex = new Regex(
            @"<sprite[^>]*\bname=""(?<n>[^""]+)""[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Energy tokens in braces ("{W}") spoken as the energy's name.</summary>
        private static readonly Regex EnergyTokenRegex = new Regex(
            @"\{(?<e>[GRWLPFDMYNC])\}", RegexOptions.Compiled);

        /// <summary>Sprite name (lower case) → the word spoken in its place.</summary>
        private static readonly Dictionary<string, string> IconWords =
            new Dictionary<string, string>
        {
            { "colorless", "Colorless" }, { "fire", "Fire" }, { "grass", "Grass" },
            { "water", "Water" }, { "fighting", "Fighting" }, { "fairy", "Fairy" },
            { "darkness", "Darkness" }, { "lightning", "Lightning" }, { "dragon", "Dragon" },
            { "metal", "Metal" }, { "psychic", "Psychic" },
            { "ex", "ex" }, { "gx0", "GX" }, { "gx1", "GX" }, { "gx2", "GX" }, { "gx3", "GX" },
            { "v", "V" }, { "vmax", "VMAX" }, { "vstar", "VSTAR" }, { "vunion", "V Union" },
            { "mega", "Mega" }, { "prism_star", "Prism Star" },
        };

        public static string SpeakIcons(string s)
        {
            // A null input comes back as an empty string, and an empty string is returned as it
            // is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Each energy token becomes its name padded with spaces so it cannot run into
            // neighbouring words: "{W}{W}" becomes " Water  Water ". The extra spaces are not
            // collapsed.
            if (s.IndexOf('{') >= 0)
                s = EnergyTokenRegex.Replace(s, m => " " + EnergyName(m.Groups["e"].Value[0]) + " ");
            // A sprite whose name is not in IconWords is replaced by a single space, which drops
            // the tag. The lookup ignores case because the name is lower-cased first.
            if (s.IndexOf("<sprite", System.StringComparison.OrdinalIgnoreCase) >= 0)
                s = SpriteIconRegex.Replace(s, m =>
                    IconWords.TryGetValue(m.Groups["n"].Value.ToLowerInvariant(), out var w)
                        ? " " + w + " " : " ");
            return s;
        }
    }
}
