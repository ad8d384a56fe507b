/*
 * Maps each board zone to a game position and player, fetches the cards there through the match
 * manager's zone owners, and turns cards into short spoken-style text. Zone counts come from the
 * network match info rather than from the manager. Card text ranges from a bare name or hit-point
 * summary up to multi-line detail built from two sources: the card's live info (HP, typing,
 * attachments, status) and its data row (rules, attacks, abilities). Helpers group repeated
 * attached cards, strip brace markup and turn energy cost letters into words. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TPCI.Rainier.Match.Cards;
using PokemonTCGLiveAccessibility.Util;
using System.Text;
using RainierItems;
using RainierClientSDK;
using MatchLogic;
using CardDatabase.DataAccess;


namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Reads the match board out of the MatchManager and turns its zones
    /// and cards into short text: zone names, card lists, counts, summaries
    /// and per-card detail lines.
    /// </summary>
    internal static class BattleBoardReader
    {
        /// <summary>
        /// Map pairs each "My" value with PlayerID.ONE and each "Opp" value with PlayerID.TWO;
        /// there is no opponent lost zone, and Stadium has no player split of its own.
        /// </summary>
        internal enum Zone
        {
            MyActive, MyBench, MyHand, MyDiscard, MyDeck, MyPrize, MyLostZone,
            OppActive, OppBench, OppHand, OppDiscard, OppDeck, OppPrize,
            Stadium,
        }

        /// <summary>
        /// True for exactly five zones: your deck and prizes, and the opponent's hand, deck and
        /// prizes. Every other zone, including both discard piles and your lost zone, returns
        /// false.
        /// </summary>
        internal static bool IsCountOnly(Zone z)
        {
            switch (z)
            {
                case Zone.MyDeck:
                case Zone.MyPrize:
                case Zone.OppHand:
                case Zone.OppDeck:
                case Zone.OppPrize:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every enum value has its own phrase; the trailing "zone" is reached only for a value
        /// outside the enum.
        /// </summary>
        internal static string ZoneName(Zone z)
        {
            switch (z)
            {
                case Zone.MyActive:    return "your active";
                case Zone.MyBench:     return "your bench";
                case Zone.MyHand:      return "your hand";
                case Zone.MyDiscard:   return "your discard pile";
                case Zone.MyDeck:      return "your deck";
                case Zone.MyPrize:     return "your prizes";
                case Zone.MyLostZone:  return "your lost zone";
                case Zone.OppActive:   return "opponent's active";
                case Zone.OppBench:    return "opponent's bench";
                case Zone.OppHand:     return "opponent's hand";
                case Zone.OppDiscard:  return "opponent's discard pile";
                case Zone.OppDeck:     return "opponent's deck";
                case Zone.OppPrize:    return "opponent's prizes";
                case Zone.Stadium:     return "stadium";
            }
            return "zone";
        }

        /// <summary>
        /// Stadium is looked up under player one. A value outside the enum gives PlayerPos.UNKNOWN,
        /// and the board position built from that decides what GetCards and GetCount then find.
        /// </summary>
        private static (PlayerPos pos, PlayerID pid) Map(Zone z)
        {
            switch (z)
            {
                case Zone.MyActive:    return (PlayerPos.ACTIVE,   PlayerID.ONE);
                case Zone.MyBench:     return (PlayerPos.BENCH,    PlayerID.ONE);
                case Zone.MyHand:      return (PlayerPos.HAND,     PlayerID.ONE);
                case Zone.MyDiscard:   return (PlayerPos.DISCARD,  PlayerID.ONE);
                case Zone.MyDeck:      return (PlayerPos.DECK,     PlayerID.ONE);
                case Zone.MyPrize:     return (PlayerPos.PRIZE,    PlayerID.ONE);
                case Zone.MyLostZone:  return (PlayerPos.LOST_ZONE, PlayerID.ONE);
                case Zone.OppActive:   return (PlayerPos.ACTIVE,   PlayerID.TWO);
                case Zone.OppBench:    return (PlayerPos.BENCH,    PlayerID.TWO);
                case Zone.OppHand:     return (PlayerPos.HAND,     PlayerID.TWO);
                case Zone.OppDiscard:  return (PlayerPos.DISCARD,  PlayerID.TWO);
                case Zone.OppDeck:     return (PlayerPos.DECK,     PlayerID.TWO);
                case Zone.OppPrize:    return (PlayerPos.PRIZE,    PlayerID.TWO);
                case Zone.Stadium:     return (PlayerPos.STADIUM,  PlayerID.ONE);
            }
            return (PlayerPos.UNKNOWN, PlayerID.ONE);
        }

        /// <summary>
        /// Zone goes through Map, then Board.GetBoardPos, then the manager's owner for that
        /// position. If no owner is found, the result is an empty list rather than null, so callers
        /// can iterate it directly.
        /// </summary>
        internal static List<Card3D> GetCards(MatchManager mgr, Zone z)
        {
            var (pos, pid) = Map(z);
            var boardPos = Board.GetBoardPos(pos, pid);
            var owner = mgr.GetOwnerForBoardPos(boardPos);
            if (owner == null) return new List<Card3D>();
            // Your hand lists only the cards that can be targeted; null
            // entries are filtered out for every zone.
            if (z == Zone.MyHand && owner is HandController hand)
            {
                return hand.GetCardsAccessibleForTargeting().Where(c => c != null).ToList();
            }
            return owner.GetOwnedCards().Where(c => c != null).ToList();
        }

        /// <summary>
        /// Every card owned by your hand, not only the ones that can
        /// currently be targeted.
        /// </summary>
        internal static List<Card3D> GetHandCardsAll(MatchManager mgr)
        {
            // Unlike GetCards for Zone.MyHand, this skips the targeting filter and returns
            // everything the hand owner holds. A null manager or a missing owner gives an empty
            // list.
            if (mgr == null) return new List<Card3D>();
            var owner = mgr.GetOwnerForBoardPos(Board.GetBoardPos(PlayerPos.HAND, PlayerID.ONE));
            if (owner == null) return new List<Card3D>();
            return owner.GetOwnedCards().Where(c => c != null).ToList();
        }

        /// <summary>How many cards share the hand slot that holds this
        /// card. Falls back to 1 if the slot can't be found.</summary>
        internal static int HandStackCount(MatchManager mgr, Card3D card)
        {
            // Returns the number of cards in the first hand slot whose DoesSlotContainCard accepts
            // this card; three cards stacked in that slot give 3. A null argument, an owner that
            // is not a HandController, or no matching slot all give 1, so the result is never
            // below 1 from these paths.
            if (card == null || mgr == null) return 1;
            var owner = mgr.GetOwnerForBoardPos(Board.GetBoardPos(PlayerPos.HAND, PlayerID.ONE));
            if (owner is HandController hand)
            {
                foreach (var slot in hand.HandSlots)
                {
                    if (slot != null && slot.DoesSlotContainCard(card))
                    {
                        return slot.CardsInSlot.Count();
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Counts entities from NetworkMatchController.currentMatchInfo instead of asking a
        /// MatchManager for cards. That is why it needs no manager argument. A missing match info
        /// or entity list yields 0.
        /// </summary>
        internal static int GetCount(Zone z)
        {
            var (pos, pid) = Map(z);
            var entities = NetworkMatchController.currentMatchInfo?
                .GetMatchEntities(Board.GetBoardPos(pos, pid));
            return entities?.Count ?? 0;
        }

        /// <summary>
        /// Null gives "empty" and a hidden card gives "face-down card". Otherwise the localized
        /// name wins, then cardInfo.cardName, and "card" is used if both are null or empty.
        /// </summary>
        internal static string CardName(Card3D c)
        {
            if (c == null) return "empty";
            if (!c.IsPublic) return "face-down card";
            string nm = c.cardDataRow?.LocalizedCardName;
            if (string.IsNullOrEmpty(nm)) nm = c.cardInfo?.cardName;
            return string.IsNullOrEmpty(nm) ? "card" : nm;
        }

        /// <summary>
        /// A hidden card and a public card with no cardInfo both read as "face-down card". Only
        /// Pokémon get the hit-point suffix; every other card returns just its name.
        /// </summary>
        internal static string ShortSummary(Card3D c)
        {
            if (c == null) return "none";
            var info = c.cardInfo;
            if (!c.IsPublic || info == null) return "face-down card";
            if (info.isPokemon)
            {
                // Each damage counter takes 10 hit points off totalHP.
                int remaining = info.totalHP - (info.damageCounters * 10);
                return $"{CardName(c)}, {remaining} of {info.totalHP} hit points";
            }
            return CardName(c);
        }

        /// <summary>
        /// A null or hidden card yields the single face-down line. The Pokémon block needs non-null
        /// info with isPokemon set. Rules text and action lines need only a data row, so Trainer
        /// and Energy cards get those lines alone.
        /// </summary>
        internal static List<string> DetailLines(Card3D c)
        {
            var lines = new List<string>();
            if (c == null || !c.IsPublic)
            {
                lines.Add("Face-down card, no details");
                return lines;
            }
            var info = c.cardInfo;
            var data = c.cardDataRow;
            if (info != null && info.isPokemon)
            {
                int remaining = info.totalHP - (info.damageCounters * 10);
                lines.Add($"{remaining} of {info.totalHP} hit points");
                // Each typing list that is empty is read as "none", so the combined line always
                // carries all three parts plus the retreat cost.
                string types = info.cardTyping.Count > 0
                    ? string.Join(", ", info.cardTyping.Select(t => t.ToString()))
                    : "none";
                // Example: weakness typing Fire with amount 2 reads "Fire times 2"; a resistance
                // list with amount 30 reads in the same way as "... minus 30".
                string weakness = info.weaknessTyping.Count > 0
                    ? string.Join(", ", info.weaknessTyping.Select(t => t.ToString())) + $" times {info.weaknessAmount}"
                    : "none";
                string resistance = info.resistanceTyping.Count > 0
                    ? string.Join(", ", info.resistanceTyping.Select(t => t.ToString())) + $" minus {info.resistanceAmount}"
                    : "none";
                lines.Add($"Type {types}. Weakness {weakness}. Resistance {resistance}. Retreat cost {info.retreatCost}");

                // The energy line is always added for a Pokémon, with a fixed phrase when nothing
                // is attached. Tools, status and "Evolved from" lines are added only when they
                // have text.
                string energy = NamesWithCounts(info.attachedEnergy);
                lines.Add(string.IsNullOrEmpty(energy) ? "No energy attached" : $"Energy: {energy}");
                string tools = NamesWithCounts(info.attachedTools);
                if (!string.IsNullOrEmpty(tools)) lines.Add($"Tools: {tools}");
                string status = StatusEffects(info);
                if (!string.IsNullOrEmpty(status)) lines.Add($"Status: {status}");
                string pre = NamesWithCounts(info.attachedPokemon);
                if (!string.IsNullOrEmpty(pre)) lines.Add($"Evolved from {pre}");
            }
            if (data != null)
            {
                // Rules text first, then the attack and ability rows.
                lines.AddRange(CardText.SpecialRuleLines(data, info?.cardSource?.prizeValue));
            }
            if (data != null)
            {
                // Each action becomes name, cost words and damage joined by commas, then ". " and
                // its description. Example: name "Ember", cost "RC", damage "30" gives "Ember,
                // cost 1 Fire, 1 Colorless, 30 damage". Null actions and actions with no text at
                // all add no line.
                foreach (var action in data.GetActionInfos())
                {
                    if (action == null) continue;
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(action.LocalizedName)) parts.Add(action.LocalizedName);
                    string cost = EnergyCostWords(action.Cost);
                    if (cost.Length > 0) parts.Add(cost);
                    if (!string.IsNullOrEmpty(action.Damage)) parts.Add($"{action.Damage} damage");
                    string line = string.Join(", ", parts);
                    if (!string.IsNullOrEmpty(action.LocalizedDescription))
                    {
                        line = line.Length > 0 ? line + ". " + action.LocalizedDescription : action.LocalizedDescription;
                    }
                    if (line.Length > 0) lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>Names from a CardEntity list, counted and deduplicated in
        /// stack order -> "2 Fire Energy, Pokemon Communication".</summary>
        private static string NamesWithCounts(List<CardEntity> items)
        {
            // The dictionary holds the counts, and the separate list keeps the order in which each
            // name was first seen. Example: entities named A, B, A give "2 A, B". Null entries are
            // skipped, and entities whose name lookup fails are grouped together under "card".
            if (items == null || items.Count == 0) return "";
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var e in items)
            {
                if (e == null) continue;
                string nm = EntityName(e.entityID);
                if (string.IsNullOrEmpty(nm)) nm = "card";
                if (!counts.ContainsKey(nm)) { counts[nm] = 0; order.Add(nm); }
                counts[nm]++;
            }
            return string.Join(", ", order.Select(nm => counts[nm] > 1 ? $"{counts[nm]} {nm}" : nm));
        }

        /// <summary>Looks a card's name up by entity ID through the match
        /// manager, so attached cards are named as they display in-game.</summary>
        private static string EntityName(string entityID)
        {
            // The manager is fetched from the scene on every call. Any exception, a missing
            // manager or a failed lookup returns an empty string, which NamesWithCounts then
            // reports as "card".
            if (string.IsNullOrEmpty(entityID)) return "";
            try
            {
                var mgr = MatchManager.GetInstanceFromScene();
                if (mgr != null && mgr.TryGetCardNameFromEntityID(entityID, out string nm, true))
                    return nm;
            }
            catch { }
            return "";
        }

        /// <summary>The card's status effect names, localized where the game
        /// has a string for them, otherwise the effect's action name, with
        /// {markup} stripped and duplicates removed.</summary>
        private static string StatusEffects(CardInfo info)
        {
            // The outer try makes any failure return an empty string for the whole list. The inner
            // try isolates a localization failure to one effect, which then falls back to its
            // actionName. A localized string containing "(Missing)" is treated as having no
            // translation. Duplicates are removed only after stripping and trimming, so names that
            // differ only by markup collapse into one.
            try
            {
                var effects = info.allStatusEffects;
                if (effects == null || effects.Count == 0) return "";
                var parts = new List<string>();
                foreach (var e in effects)
                {
                    if (e == null) continue;
                    string name = null;
                    try
                    {
                        string loc = e.GetLocId();
                        if (!string.IsNullOrEmpty(loc))
                            name = TPCI.Localization.LocalizationManager.Instance?.GetString(loc);
                    }
                    catch { }
                    if (string.IsNullOrWhiteSpace(name) || name.Contains("(Missing)"))
                        name = e.actionName;
                    name = StripBraces(name);
                    if (!string.IsNullOrWhiteSpace(name)) parts.Add(name.Trim());
                }
                return string.Join(", ", parts.Distinct());
            }
            catch { return ""; }
        }

        /// <summary>
        /// Drops every brace and everything between an opening and a closing brace; nesting is not
        /// tracked, so the first "}" ends the skip. Example: "Poisoned{x}" gives "Poisoned". An
        /// unclosed "{" drops the rest of the string, and null comes back as "".
        /// </summary>
        private static string StripBraces(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            bool skip = false;
            foreach (char c in s)
            {
                if (c == '{') { skip = true; continue; }
                if (c == '}') { skip = false; continue; }
                if (!skip) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Cost and effect text for a single attack or ability by
        /// name. An exact name match wins; otherwise the first name that
        /// contains, or is contained in, the wanted one.</summary>
        internal static string ActionDetail(Card3D c, string actionName)
        {
            // An exact name match breaks the loop at once. A partial match is kept only as the
            // first candidate and the scan continues, so a later exact match still replaces it.
            // Example: wanting "Ember" with actions "Ember Burst" then "Ember" returns "Ember".
            // Unlike DetailLines, the result omits the action's name.
            var data = c?.cardDataRow;
            if (data == null || string.IsNullOrEmpty(actionName)) return "";
            string wanted = actionName.Trim();
            CardDataRow.ActionInfo match = null;
            foreach (var action in data.GetActionInfos())
            {
                if (action == null || string.IsNullOrEmpty(action.LocalizedName)) continue;
                string an = action.LocalizedName.Trim();
                if (an == wanted) { match = action; break; }
                if (match == null && (wanted.Contains(an) || an.Contains(wanted))) match = action;
            }
            if (match == null) return "";
            var parts = new List<string>();
            string cost = EnergyCostWords(match.Cost);
            if (cost.Length > 0) parts.Add(cost);
            if (!string.IsNullOrEmpty(match.Damage)) parts.Add($"{match.Damage} damage");
            string line = string.Join(", ", parts);
            string effect = match.LocalizedDescription ?? "";
            return line.Length > 0 && effect.Length > 0
                ? line + ". " + effect
                : line.Length > 0 ? line : effect;
        }

        /// <summary>"name, type" for list labels/tooltips: Basic/Stage 1/2 +
        /// Pokemon, Energy, or a trainer's kind.</summary>
        internal static string CardNameWithType(Card3D c)
        {
            // For a null or hidden card this returns the same text as CardName. When CardType is
            // empty, only the name is returned.
            if (c == null) return "empty";
            if (!c.IsPublic) return "face-down card";
            string nm = CardName(c);
            string type = CardType(c);
            return type.Length > 0 ? nm + ", " + type : nm;
        }

        /// <summary>
        /// The stage is matched on its enum ToString text, so any stage other than Basic, Stage1 or
        /// Stage2 is read as plain "Pokémon". The isEnergy check runs before the format switch.
        /// Ace_Spec is read as "Item", and any format not listed falls to "Trainer".
        /// </summary>
        private static string CardType(Card3D c)
        {
            var info = c?.cardInfo;
            if (info == null) return "";
            if (info.isPokemon)
            {
                string stageWord;
                switch (info.cardStage.ToString())
                {
                    case "Basic":  stageWord = "Basic "; break;
                    case "Stage1": stageWord = "Stage 1 "; break;
                    case "Stage2": stageWord = "Stage 2 "; break;
                    default:       stageWord = ""; break;
                }
                return stageWord + "Pok\u00e9mon";
            }
            if (info.isEnergy) return "Energy";
            switch (info.cardFormat)
            {
                case CardFormat.Item:
                case CardFormat.Ace_Spec:
                    return "Item";
                case CardFormat.Supporter:
                    return "Supporter";
                case CardFormat.Stadium:
                    return "Stadium";
                case CardFormat.Pokemon_Tool:
                    return "Pok\u00e9mon Tool";
            }
            return "Trainer";
        }

        /// <summary>"RRC" -> "cost 2 Fire, 1 Colorless"; letters that are
        /// not energy symbols are skipped.</summary>
        internal static string EnergyCostWords(string cost)
        {
            // Each letter that EnergyName knows is counted once per occurrence, and other
            // characters are ignored. Example: "WWX" gives "cost 2 Water". When no letter is
            // known, the result is an empty string, which lets DetailLines and ActionDetail omit
            // the cost.
            if (string.IsNullOrEmpty(cost)) return "";
            var counts = new Dictionary<char, int>();
            foreach (char c in cost)
            {
                if ("RGWLPFDMYNC".IndexOf(c) < 0) continue;
                counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;
            }
            if (counts.Count == 0) return "";
            return "cost " + string.Join(", ", counts.Select(kv =>
                $"{kv.Value} {EnergyName(kv.Key)}"));
        }

        /// <summary>
        /// Because EnergyCostWords filters to the same eleven letters, the "energy" fallback is
        /// reached only by callers passing other characters.
        /// </summary>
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
            }
            return "energy";
        }
    }
}
