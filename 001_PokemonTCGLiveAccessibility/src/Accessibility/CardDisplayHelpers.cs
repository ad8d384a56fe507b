/*
 * Builds the text that the accessibility layer speaks or shows for cards on the match board. A
 * SlotKind is mapped to a board position and player. That position is used to fetch the cards from
 * the scene's MatchManager, or to count the entities in the network match info. The card readers
 * then turn a Card3D into a name, HP, summary or multi-line detail list. The detail and attack
 * readers share FormatCostSymbols, FormatEntityNames and the other private formatters. Every
 * user-visible word comes from Localization2.StringTable, and face-down cards (IsPublic false)
 * yield only a fixed placeholder instead of their contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardDatabase.DataAccess;
using RainierClientSDK;
using TPCI.Localization;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using UnityEngine;

namespace Accessibility
{
    internal static class CardDisplayHelpers
    {
        /// <summary>
        /// Board zones for both sides, plus the shared stadium. Each value has its own case in
        /// GetSlotLabel and GetBoardPosition, so adding a value means adding a case to both;
        /// otherwise it falls through to their default arms.
        /// </summary>
        internal enum SlotKind
        {
            SelfActive, SelfBench, SelfHand, SelfLivingArea, SelfDiscard, SelfPrizes, Stadium,
            OppActive, OppBench, OppHand, OppLivingArea, OppDiscard, OppPrizes, SelfDeck
        }

        /// <summary>
        /// True only for discard and prize slots on either side, plus the opponent's
        /// SlotKind.OppHand. The player's own SlotKind.SelfHand is excluded.
        /// </summary>
        internal static bool IsDamageableSlot(SlotKind slot) => slot switch
        {
            SlotKind.SelfDiscard or SlotKind.SelfPrizes or SlotKind.OppHand or SlotKind.OppDiscard or SlotKind.OppPrizes => true,
            _ => false
        };

        // ── 区域名称 ──────────────────────────────────────────────────
        internal static string GetSlotLabel(SlotKind slot) => slot switch
        {
            SlotKind.SelfActive => Localization2.StringTable.bZ(), SlotKind.SelfBench => Localization2.StringTable.bz(), SlotKind.SelfHand => Localization2.StringTable.CA(),
            SlotKind.SelfLivingArea => Localization2.StringTable.Ca(), SlotKind.SelfDiscard => Localization2.StringTable.CB(), SlotKind.SelfPrizes => Localization2.StringTable.Cb(),
            SlotKind.Stadium => Localization2.StringTable.CC(), SlotKind.OppActive => Localization2.StringTable.Cc(), SlotKind.OppBench => Localization2.StringTable.CD(),
            SlotKind.OppHand => Localization2.StringTable.Cd(), SlotKind.OppLivingArea => Localization2.StringTable.CE(), SlotKind.OppDiscard => Localization2.StringTable.Ce(),
            SlotKind.OppPrizes => Localization2.StringTable.CF(), SlotKind.SelfDeck => Localization2.StringTable.Cf(), _ => Localization2.StringTable.CG()
        };

        // ── 区域 → (BoardPos, PlayerID) ──────────────────────────────
        private static (PlayerPos, PlayerID) GetBoardPosition(SlotKind slot) => slot switch
        {
            SlotKind.SelfActive => (PlayerPos.ActiveSpot,  PlayerID.Player),
            SlotKind.SelfBench => (PlayerPos.Bench,       PlayerID.Player),
            SlotKind.SelfHand => (PlayerPos.HandDeck,    PlayerID.Player),
            SlotKind.SelfLivingArea => (PlayerPos.LivingArea,  PlayerID.Player),
            SlotKind.SelfDiscard => (PlayerPos.Discard,     PlayerID.Player),
            SlotKind.SelfPrizes => (PlayerPos.Prizes,      PlayerID.Player),
            SlotKind.Stadium => (PlayerPos.Stadium,     PlayerID.Player),
            SlotKind.OppActive  => (PlayerPos.ActiveSpot,  PlayerID.Opponent),
            SlotKind.OppBench  => (PlayerPos.Bench,       PlayerID.Opponent),
            SlotKind.OppHand  => (PlayerPos.HandDeck,    PlayerID.Opponent),
            SlotKind.OppLivingArea  => (PlayerPos.LivingArea,  PlayerID.Opponent),
            SlotKind.OppDiscard  => (PlayerPos.Discard,     PlayerID.Opponent),
            SlotKind.OppPrizes  => (PlayerPos.Prizes,      PlayerID.Opponent),
            SlotKind.SelfDeck => (PlayerPos.DeckPosition, PlayerID.Player),
            _    => (PlayerPos.Support,     PlayerID.Player)
        };

        // ── 获取某区域的卡牌列表 ─────────────────────────────────────
        internal static List<Card3D> GetCardsInSlot(MatchManager manager, SlotKind s)
        {
            // The default arm of GetBoardPosition (Support, Player) is reached only by a value
            // that is not declared in SlotKind.
            var (pos, pid) = GetBoardPosition(s);
            var own = manager.GetOwnerForBoardPos(Board.GetBoardPos(pos, pid));
            // A zone with no owner controller yields an empty list, not null, so callers can
            // iterate without checks.
            if (own == null) return new List<Card3D>();

            // 手牌：使用 GetCardsAccessibleForTargeting
            if (s == SlotKind.SelfHand && own is HandController hand)
                return hand.GetCardsAccessibleForTargeting()
                           .Where(c => c != null).ToList();

            // The player's own hand is read through GetCardsAccessibleForTargeting when its owner
            // is a HandController. Every other zone, including the opponent's hand, returns all
            // owned cards. Null entries are dropped in both paths.
            return own.GetOwnedCards().Where(c => c != null).ToList();
        }

        internal static List<Card3D> GetActiveCards(MatchManager manager)
        {
            // This reads the player's HandDeck owner, the same position that GetCardsInSlot uses
            // for SelfHand, but it always uses GetOwnedCards.
            if (manager == null) return new List<Card3D>();
            var own = manager.GetOwnerForBoardPos(Board.GetBoardPos(PlayerPos.HandDeck, PlayerID.Player));
            return own != null
                ? own.GetOwnedCards().Where(c => c != null).ToList()
                : new List<Card3D>();
        }

        // ── 获取某张牌所在 HandCardSlot 的张数 ──
        internal static int GetSlotCardCount(MatchManager manager, Card3D card)
        {
            // The default of 1 covers a missing card, manager or hand controller, and a card found
            // in no hand slot, so a lone card reads as one copy.
            if (card == null || manager == null) return 1;
            var hand = manager.GetOwnerForBoardPos(Board.GetBoardPos(PlayerPos.HandDeck, PlayerID.Player))
                       as HandController;
            if (hand == null) return 1;
            // The first hand slot holding the card decides the result. A slot that stacks three
            // identical cards returns 3.
            foreach (var slot in hand.HandSlots)
                if (slot != null && slot.DoesSlotContainCard(card))
                    return slot.CardsInSlot.Count();
            return 1;
        }

        // ── 区域张数 ──────────────────────────────────────────────────
        internal static int CountMatchEntities(SlotKind slot)
        {
            // Counting goes through the network match info rather than the scene, so it also works
            // for zones whose cards are not instantiated. It returns 0 when there is no current
            // match or no entity list for that position.
            var (pos, pid) = GetBoardPosition(slot);
            var list = NetworkMatchController.currentMatchInfo
                           ?.GetMatchEntities(Board.GetBoardPos(pos, pid));
            return list?.Count ?? 0;
        }

        // ── 单卡名字 ──────────────────────────────────────────────────
        internal static string GetCardDisplayName(Card3D card)
        {
            // The checks are ordered: a null card comes first, then the face-down guard, so a
            // hidden card never reaches the name lookups below.
            if (card == null) return Localization2.StringTable.Cg();
            // 背面朝上(IsPublic=false)的卡不透出名字
            if (!card.IsPublic) return Localization2.StringTable.CH();
            // The localized name from the data row wins. The cardInfo name is used only when that
            // is null or empty, and E() is used when both are.
            var data = card.cardDataRow?.LocalizedCardName;
            if (string.IsNullOrEmpty(data))
                data = card.cardInfo?.cardName;
            if (!string.IsNullOrEmpty(data)) return data;
            return Localization2.StringTable.E();
        }

        // ── 单卡名字 + 宝可梦 HP ─────────────────────────────────────
        // 宝可梦附带当前HP/最大HP，非宝可梦只播名字
        internal static string GetCardHpLabel(Card3D card)
        {
            if (card == null) return Localization2.StringTable.K();
            var info = card.cardInfo;
            // Face-down cards and cards without cardInfo share the same hidden placeholder, so no
            // HP is revealed.
            if (!card.IsPublic || info == null) return Localization2.StringTable.CH();
            if (info.isPokemon)
            {
                // Each damage counter is worth 10 HP. For example, totalHP 120 with 3 counters
                // gives 90, which is formatted with the name as current over maximum.
                int currentHp = info.totalHP - info.damageCounters * 10;
                return string.Format(Localization2.StringTable.Ch(), GetCardDisplayName(card), currentHp, info.totalHP);
            }
            return GetCardDisplayName(card);
        }

        // ── 多行属性摘要 ──
        // 正面显示：HP、属性类型、弱点、耐性、撤退费、附着能量、工具、状态效果、附着宝可梦、规则、招式
        internal static List<string> GetCardDetailLines(Card3D card)
        {
            // The result always has at least one line for a null or hidden card. A visible
            // non-Pokémon card with no data row returns an empty list.
            var parts = new List<string>();
            if (card == null || !card.IsPublic)
            {
                parts.Add(Localization2.StringTable.CI());
                return parts;
            }

            var info = card.cardInfo;
            var row  = card.cardDataRow;

            // This section runs only for Pokémon, in a fixed order: HP line, then one combined
            // type, weakness, resistance and retreat line, then energy (always present), then
            // tools, status effects and attached Pokémon (each only when non-empty).
            if (info?.isPokemon == true)
            {
                int hp = info.totalHP - info.damageCounters * 10;
                parts.Add(string.Format(Localization2.StringTable.Ci(), hp, info.totalHP));

                // Each of type, weakness and resistance falls back to K() when its list is empty.
                // Weakness and resistance append their amount only when they have typings.
                var types = info.cardTyping.Count > 0
                    ? string.Join(Localization2.StringTable.d(), info.cardTyping.Select(e => e.ToString()))
                    : Localization2.StringTable.K();

                // 弱点
                var weak = info.weaknessTyping.Count > 0
                    ? string.Join(Localization2.StringTable.d(), info.weaknessTyping.Select(e => e.ToString())) + string.Format(Localization2.StringTable.CJ(), info.weaknessAmount)
                    : Localization2.StringTable.K();

                // 耐性
                var resist = info.resistanceTyping.Count > 0
                    ? string.Join(Localization2.StringTable.d(), info.resistanceTyping.Select(e => e.ToString())) + string.Format(Localization2.StringTable.Cj(), info.resistanceAmount)
                    : Localization2.StringTable.K();

                // 撤退费
                parts.Add(string.Format(Localization2.StringTable.l(), types, weak, resist, info.retreatCost));

                var energy = FormatEntityNames(info.attachedEnergy);
                // Energy is the only attachment that always adds a line: Ck() when nothing is
                // attached, otherwise CK() followed by the grouped names.
                parts.Add(string.IsNullOrEmpty(energy) ? Localization2.StringTable.Ck() : Localization2.StringTable.CK() + energy);

                var tools = FormatEntityNames(info.attachedTools);
                if (!string.IsNullOrEmpty(tools)) parts.Add(Localization2.StringTable.CL() + tools);

                // 状态效果
                var stadium = GetStatusEffectNames(info);
                if (!string.IsNullOrEmpty(stadium)) parts.Add(Localization2.StringTable.Cl() + stadium);

                // 附着宝可梦
                var effects = FormatEntityNames(info.attachedPokemon);
                if (!string.IsNullOrEmpty(effects)) parts.Add(Localization2.StringTable.CM() + effects);
            }

            // 特殊规则与奖赏卡数
            if (row != null)
                parts.AddRange(CardTextHelper.GetSpecialRuleLines(row, info?.cardSource?.prizeValue));

            // 技能/攻击
            if (row != null)
            {
                // Each action becomes one line: name, cost and damage joined by d(), with the
                // description appended after m(). When no head parts exist, the description stands
                // alone. Actions that produce nothing are skipped.
                foreach (var action in row.GetActionInfos())
                {
                    if (action == null) continue;
                    var bits = new List<string>();
                    if (!string.IsNullOrEmpty(action.LocalizedName))   bits.Add(action.LocalizedName);
                    var cost = FormatCostSymbols(action.Cost);
                    if (cost.Length > 0) bits.Add(cost);
                    if (!string.IsNullOrEmpty(action.Damage)) bits.Add(action.Damage + Localization2.StringTable.M());
                    var line = string.Join(Localization2.StringTable.d(), bits);
                    if (!string.IsNullOrEmpty(action.LocalizedDescription))
                        line = line.Length > 0 ? line + Localization2.StringTable.m() + action.LocalizedDescription : action.LocalizedDescription;
                    if (line.Length > 0) parts.Add(line);
                }
            }

            return parts;
        }

        private static string FormatEntityNames(List<MatchLogic.CardEntity> items)
        {
            // Null or empty input returns R(), which callers test with IsNullOrEmpty to decide
            // whether to add the line at all.
            if (items == null || items.Count == 0) return Localization2.StringTable.R();

            // Names are grouped while keeping their first-seen order. For example, the sequence A,
            // B, A becomes "A" counted twice, then "B" once. Only counts above 1 are formatted
            // with t(), which gets the count and then the name.
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var e in items)
            {
                if (e == null) continue;
                var name = GetEntityName(e.entityID);
                // An entity whose name lookup fails still counts, under the E() name, so the
                // totals match the number of attached entities.
                if (string.IsNullOrEmpty(name)) name = Localization2.StringTable.E();
                if (!counts.ContainsKey(name)) { counts[name] = 0; order.Add(name); }
                counts[name]++;
            }
            return string.Join(Localization2.StringTable.d(), order.Select(n => counts[n] > 1 ? string.Format(Localization2.StringTable.t(), counts[n], n) : n));
        }

        // 从 EntityID 获取卡名
        private static string GetEntityName(string entityID)
        {
            if (string.IsNullOrEmpty(entityID)) return Localization2.StringTable.R();
            try
            {
                // The MatchManager is fetched from the scene on every call. Any exception from the
                // lookup is swallowed and treated like a failed lookup.
                var mm = MatchManager.GetInstanceFromScene();
                string name = null;
                if (mm != null && mm.TryGetCardNameFromEntityID(entityID, ref name, true))
                    return name;
            }
            catch { /* 静默跳过 */ }
            return Localization2.StringTable.R();
        }

        // ── 状态效果（from allStatusEffects）────────────────────────────
        // 优先使用 AppliedStatusEffect.GetLocId() + LocalizationManager 取本地化名称，
        // 回退到 actionName。
        private static string GetStatusEffectNames(CardInfo info)
        {
            try
            {
                var effects = info.allStatusEffects;
                // A missing or empty effect list returns R(), so the caller adds no status line.
                if (effects == null || effects.Count == 0) return Localization2.StringTable.R();
                var names = new List<string>();
                foreach (var effect in effects)
                {
                    if (effect == null) continue;

                    string shortName = null;
                    try
                    {
                        // Localization failure only abandons this one effect's localized name. The
                        // outer catch covers failures anywhere else and discards all names
                        // gathered so far.
                        string locId = effect.GetLocId();
                        if (!string.IsNullOrEmpty(locId))
                            shortName = LocalizationManager.Instance?.GetString(locId);
                    }
                    catch { /* LocId 取失败时回退 actionName */ }

                    // 本地化未命中时回退 actionName
                    if (string.IsNullOrWhiteSpace(shortName)
                        || shortName.Contains(Localization2.StringTable.a()))
                        shortName = effect.actionName;

                    // ── 去除 {} 区段 ────
                    shortName = StripBraces(shortName);
                    // Names that are blank after stripping are dropped. Distinct then removes
                    // repeats while keeping their first occurrence order.
                    if (!string.IsNullOrWhiteSpace(shortName))
                        names.Add(shortName.Trim());
                }
                // 去重后拼接
                return string.Join(Localization2.StringTable.d(), names.Distinct());
            }
            catch { return Localization2.StringTable.R(); }
        }

        // ── 将字符串中 {...} 区段整体移除 ──────
        private static string StripBraces(string s)
        {
            // Null input returns R() rather than null. Strings without an opening brace are
            // returned unchanged.
            if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0)
                return s ?? Localization2.StringTable.R();
            var sb = new StringBuilder(s.Length);
            // Nesting is not tracked: the first closing brace ends the skip. So "a{b{c}d}e" yields
            // "ade", while "x}y" loses only the brace.
            bool inBraces = false;
            foreach (var ch in s)
            {
                if (ch == '{') { inBraces = true; continue; }
                if (ch == '}') { inBraces = false; continue; }
                if (!inBraces) sb.Append(ch);
            }
            return sb.ToString();
        }

        // ── 查询某张牌的招式/能力详情 ─────────────────────────────
        // 从匹配的 actionInfo 读取费用、伤害、效果
        internal static string GetAttackText(Card3D card, string actionName)
        {
            var row = card?.cardDataRow;
            if (row == null || string.IsNullOrEmpty(actionName)) return Localization2.StringTable.R();

            // 用 LocalizedName 比较，不匹配时尝试 contains / 反向 contains
            var needle = actionName.Trim();
            CardDataRow.ActionInfo match = null;
            foreach (var ai in row.GetActionInfos())
            {
                if (ai == null || string.IsNullOrEmpty(ai.LocalizedName)) continue;
                var candidate = ai.LocalizedName.Trim();
                if (candidate == needle) { match = ai; break; }
                if (match == null)
                {
                    // 若找到 candidate 是 needle 的子串或反之（Peck ↔ Peck Smack）
                    if (needle.Contains(candidate) || candidate.Contains(needle))
                        match = ai;   // 暂存，若不完全匹配则用此
                }
            }

            // When no action matches, the result is R(), and no guess is made from unrelated
            // actions.
            if (match == null) return Localization2.StringTable.R();

            // ── 构建简洁摘要：费用 + 伤害 + 描述 ──
            var head = new List<string>();
            var cost = FormatCostSymbols(match.Cost);
            if (cost.Length > 0) head.Add(cost);
            if (!string.IsNullOrEmpty(match.Damage)) head.Add(match.Damage + Localization2.StringTable.M());
            var headStr = string.Join(Localization2.StringTable.d(), head);
            // A null description becomes R(). The result is the head alone, the description alone,
            // or both joined by m(), depending on which parts are non-empty.
            var desc = match.LocalizedDescription ?? Localization2.StringTable.R();
            if (headStr.Length > 0 && desc.Length > 0) return headStr + Localization2.StringTable.m() + desc;
            if (headStr.Length > 0) return headStr;
            return desc;
        }

        // ── 单卡名字 + 类型/阶段 ─────────────────────────────────────
        internal static string GetCardSummary(Card3D card)
        {
            // A null card and a face-down card get different placeholders, so an empty position
            // can be told apart from a hidden card.
            if (card == null) return Localization2.StringTable.Cg();       // 空位
            if (!card.IsPublic) return Localization2.StringTable.CH();     // 背面朝上
            var baseName = GetCardDisplayName(card);
            var type = GetCardTypeLabel(card);
            // The type label is appended after d() only when it is non-empty, so cards without
            // cardInfo read as the bare name.
            if (type.Length > 0) return baseName + Localization2.StringTable.d() + type;
            return baseName;
        }

        // ── 卡牌类型与阶段 ──────────────────────────────────────────
        // 宝可梦：阶段标签；能量：能量标签；其余按 CardFormat 标注
        private static string GetCardTypeLabel(Card3D card)
        {
            var info = card?.cardInfo;
            if (info == null) return Localization2.StringTable.R();
            if (info.isPokemon)
            {
                string stage;
                // The stage enum is compared by its ToString text against three table strings. Any
                // other stage gets R() before the r() suffix is added.
                var stageText = info.cardStage.ToString();
                if (stageText == Localization2.StringTable.O())      stage = Localization2.StringTable.p();
                else if (stageText == Localization2.StringTable.o()) stage = Localization2.StringTable.Q();
                else if (stageText == Localization2.StringTable.P()) stage = Localization2.StringTable.q();
                else                                                 stage = Localization2.StringTable.R();
                return stage + Localization2.StringTable.r();
            }
            if (info.isEnergy)
            {
                // Energy cards get one fixed label, whatever their energy type.
                return Localization2.StringTable.s();
            }
            // 非宝可梦卡类型标签（CardFormat 枚举）
            string tfmt;
            switch (info.cardFormat)
            {
                // Both Showdown formats share the Cm() label. Any format not listed falls back to
                // S().
                case CardFormat.ShowdownPass_ShowdownOnlyR:
                    tfmt = Localization2.StringTable.Cm(); break;
                case CardFormat.ShowdownPass_ShowdownAllowed:
                    tfmt = Localization2.StringTable.Cm(); break;
                case CardFormat.Trainer:
                    tfmt = Localization2.StringTable.CN(); break;
                case CardFormat.TrainerSupporter:
                    tfmt = Localization2.StringTable.Cn(); break;
                case CardFormat.TrainerStadium:
                    tfmt = Localization2.StringTable.CO(); break;
                default:
                    tfmt = Localization2.StringTable.S(); break;
            }
            return tfmt;
        }

        // ── 招式/费用节点 ──────────────────────────────────────────
        // 将 ActionInfo.Cost 字符串按属性字母计数展开；未知字符跳过
        internal static string FormatCostSymbols(string cost)
        {
            if (string.IsNullOrEmpty(cost)) return Localization2.StringTable.R();
            var counts = new Dictionary<char, int>();
            foreach (var ch in cost)
            {
                // Only characters found in T() are counted, and all others are ignored. For
                // example, for cost "RRC", with both letters in T(), the counts become R=2 and
                // C=1.
                if (Localization2.StringTable.T().IndexOf(ch) < 0) continue;
                counts[ch] = counts.TryGetValue(ch, out var c) ? c + 1 : 1;
            }
            // A cost with no recognised letters returns R(), the same as an empty cost, so callers
            // skip the cost part.
            if (counts.Count == 0) return Localization2.StringTable.R();
            // Each letter is rendered through t() with its count and energy name, the entries are
            // joined by d(), and the whole list is prefixed with U().
            return Localization2.StringTable.U() + string.Join(Localization2.StringTable.d(), counts.Select(kv => string.Format(Localization2.StringTable.t(), kv.Value, GetEnergyLetterName(kv.Key))));
        }

        // 费用字母 → 能量名称
        private static string GetEnergyLetterName(char c) => c switch
        {
            'R' => Localization2.StringTable.u(), 'G' => Localization2.StringTable.V(), 'W' => Localization2.StringTable.v(), 'L' => Localization2.StringTable.W(),
            'P' => Localization2.StringTable.w(), 'F' => Localization2.StringTable.X(), 'D' => Localization2.StringTable.x(), 'M' => Localization2.StringTable.Y(),
            'Y' => Localization2.StringTable.y(), 'N' => Localization2.StringTable.Z(), 'C' => Localization2.StringTable.z(),
            _   => Localization2.StringTable.aA()
        };
    }
}
