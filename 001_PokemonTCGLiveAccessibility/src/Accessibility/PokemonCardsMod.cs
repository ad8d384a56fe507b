/*
 * Connects a MelonLoader mod to the game and provides shared text helpers for speech output.
 * OnInitializeMelon creates one SpeechEngine and one ScreenManager, then passes them to many
 * static patchers and navigators that install Harmony patches. OnUpdate then polls several of
 * those statics every frame and tracks window focus. CardTextFormatter and CardTextHelper turn
 * card database rows into spoken strings, and many of their lookups sit in try blocks that fall
 * back to a default value. CurrencyHotkey and NavHotkeys poll the keyboard each frame and either
 * speak text or click a hub navigation button; both stay idle until SetHub has given them the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Accessibility.MessageReader;
using Accessibility2;
using CardDatabase.DataAccess;
using Localization2;
using MelonLoader;
using SharedLogicUtils.source.DataTypes;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Accessibility
{
    /// <summary>
    /// Mod entry point. It owns the speech engine, the window hook and the screen manager for the
    /// whole session, and it passes them to the static helpers it starts.
    /// </summary>
    public class PokemonCardsMod : MelonMod
    {
        private SpeechEngine speech;
        private WindowStyleHook windowHook;
        private ScreenManager screens;
        /// <summary>
        /// Holds the active screen's description from the moment focus was lost, so it can be
        /// compared when focus returns.
        /// </summary>
        private string lastDescription;
        /// <summary>
        /// Starts as true, so a first frame without focus counts as a change and stops speech.
        /// </summary>
        private bool wasFocused = true;

        public override void OnInitializeMelon()
        {
            // The logger is set up first so that every later step can write to it.
            FileLogger.Initialize(LoggerInstance);
            FileLogger.Log(StringTable.A());
            // The engine is created and initialized before any helper receives it, and the
            // ScreenManager below is built on top of it.
            speech = new SpeechEngine();
            speech.Initialize();
            windowHook = new WindowStyleHook();
            screens = new ScreenManager(speech);
            CurrencyHotkey.SetHub(speech);
            PlayerNameCopier.Initialize(speech, screens);
            NavHotkeys.SetHub(speech);
            // Most installers below take HarmonyInstance and the shared ScreenManager. A few take
            // the SpeechEngine directly, and ClassroomListNavigator takes only HarmonyInstance.
            LocalizationCache.Apply(HarmonyInstance, speech);
            AnimationStatePatcher.Apply(HarmonyInstance);
            BattleLogPatcher.Apply(HarmonyInstance, speech);
            VersusScreenPatcher.Apply(HarmonyInstance, speech);
            RankedAnimPatcher.Apply(HarmonyInstance, speech);
            FtueState.ApplyPatches(HarmonyInstance);
            FocusNavigator.Initialize(screens);
            LanguageSelectNavigator.ApplyPatch(HarmonyInstance, screens);
            MessagePatch.Register(HarmonyInstance, screens);
            StartupTextSpeaker.Install(HarmonyInstance, screens);
            ConsentFlowNavigator.ApplyPatches(HarmonyInstance, screens);
            ModalNavigator.ApplyPatches(HarmonyInstance, screens);
            ProfessorTooltipReader.ApplyPatches(HarmonyInstance, screens);
            DialogueReader.ApplyPatches(HarmonyInstance, screens);
            ProfileNavigator.PatchScreen(HarmonyInstance, screens);
            FriendsHudNavigator.Install(HarmonyInstance, screens);
            FriendsOverlayNavigator.ApplyPatch(HarmonyInstance, screens);
            FriendOptionsReader.ApplyPatches(HarmonyInstance, screens);
            SendJoinMatchAnnouncer.Install(HarmonyInstance, screens);
            MatchmakingOverlaySpeaker.Install(HarmonyInstance, screens);
            ConfirmOverlayAccessibility.ApplyPatches(HarmonyInstance, screens);
            HubFocusNavigator.Install(HarmonyInstance, screens);
            ShopNavigator.ApplyPatches(HarmonyInstance, screens);
            ExpansionChallengeNavigator.Install(HarmonyInstance, screens);
            CardDexNavigator.ApplyPatches(HarmonyInstance, screens);
            PurchaseOverlayAccessibility.Patch(HarmonyInstance, screens);
            LeagueTowerNavigator.InstallPatches(HarmonyInstance, screens);
            InfoPopupNarrator.ApplyPatches(HarmonyInstance, screens);
            BuildAndBattleOverlayNavigator.Install(HarmonyInstance, screens);
            LobbyNavigator.Begin(screens);
            ShopProductOverlayAnnouncer.Install(HarmonyInstance, screens);
            BundlesOverlayNavigator.Install(HarmonyInstance, screens);
            DeckSelectNavigator.ApplyPatches(HarmonyInstance, screens);
            DeckEditorSpeechController.ApplyPatches(HarmonyInstance, screens);
            DeckOptionsNavigator.ApplyPatch(HarmonyInstance, screens);
            DeckNamePopupHook.ApplyPatches(HarmonyInstance, screens);
            RewardOverlayNarrator.ApplyPatches(HarmonyInstance, screens);
            ErrorOverlayReader.ApplyPatches(HarmonyInstance, screens);
            RewardOverlayReader.ApplyPatches(HarmonyInstance, screens);
            SeasonEndRewardsAnnouncer.Install(HarmonyInstance, screens);
            GiftOverlayNavigator.ApplyPatches(HarmonyInstance, screens);
            NewsNavigator.ApplyPatches(HarmonyInstance, screens);
            HubMenuAccessibility.PatchMenu(HarmonyInstance, screens);
            OverflowMenuNavigator.PatchOverflowMenu(HarmonyInstance, screens);
            OverlayAccessibility.ApplyPatches(HarmonyInstance, screens);
            ClassroomListNavigator.Install(HarmonyInstance);
            AvatarCustomizationNavigator.ApplyPatches(HarmonyInstance, screens);
            FtueNavigator.ApplyPatches(HarmonyInstance, screens);
            MatchAccessibility.ApplyPatches(HarmonyInstance, screens);
            SelectionController.ApplyPatches(HarmonyInstance, screens);
            MulliganOverlayPatch.ApplyPatch(HarmonyInstance, screens);
            MatchResultsSpeechPatch.ApplyPatches(HarmonyInstance, screens);
            BattleSettingsNavigator.Begin(screens);
        }

        public override void OnUpdate()
        {
            // Attach runs every frame. Whatever it does on repeat calls stays inside
            // WindowStyleHook.
            windowHook?.Attach();
            // Focus is checked before screens.UpdateTop, so any Exit triggered by regaining focus
            // happens before this frame's top-screen update.
            CheckFocus();
            ConsentFlowNavigator.Refresh();
            FriendsHudNavigator.ProcessPendingOpen();
            FriendsOverlayNavigator.Activate2();
            LobbyNavigator.TryShow();
            screens?.UpdateTop();
            CurrencyHotkey.HandleCurrencyHotkey();
            PlayerNameCopier.HandleCopyHotkey();
            NavHotkeys.HandleNumberHotkey();
            FocusNavigator.Refresh();
        }

        /// <summary>
        /// Acts only when focus changes. Losing focus stops speech and stores the active screen's
        /// description. On regaining focus, the active screen is exited if its description is now
        /// non-null and differs from the stored one, including when the stored one was null.
        /// </summary>
        private void CheckFocus()
        {
            bool focused = Application.isFocused;
            if (focused == wasFocused) return;
            wasFocused = focused;
            if (focused)
            {
                string description = screens?.Active?.GetDescription();
                if (description != null && description != lastDescription)
                    screens.Active.Exit();
            }
            else
            {
                speech?.Stop();
                lastDescription = screens?.Active?.GetDescription();
            }
        }

        /// <summary>
        /// Quit and deinitialize both go through Shutdown, so it can run more than once in one
        /// session.
        /// </summary>
        public override void OnApplicationQuit()
        {
            Shutdown();
        }

        public override void OnDeinitializeMelon()
        {
            Shutdown();
        }

        private void Shutdown()
        {
            windowHook?.Detach();
            speech?.Shutdown();
        }
    }

    /// <summary>
    /// Builds short spoken summaries of cards. Each step is guarded on its own, so one failing
    /// lookup does not lose the parts that came before it.
    /// </summary>
    internal static class CardTextFormatter
    {
        /// <summary>
        /// Returns null for an empty key, a missing LocalizationManager, a blank result or text
        /// containing StringTable.a(). Otherwise it returns the trimmed text.
        /// </summary>
        public static string LocalizeOrNull(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string text = LocalizationManager.Instance?.GetString(key);
            if (string.IsNullOrWhiteSpace(text) || text.Contains(StringTable.a())) return null;
            return text.Trim();
        }

        /// <summary>
        /// Joins the name, the owned count, an optional new marker and an optional card number with
        /// StringTable.d(). For example, a card owned twice with the new flag set gives name, C()
        /// formatted with 2, and c().
        /// </summary>
        public static string BuildCardDisplayText(ArchetypeDBCards cards)
        {
            ICardDataRow displayCard = null;
            try
            {
                // If GetPreferredDisplayCard throws, displayCard stays null, and the owned-count
                // and number steps then leave their defaults.
                displayCard = CardDataRowExtensions.GetPreferredDisplayCard(cards);
            }
            catch
            {
            }

            CardDataRow row = null;
            try
            {
                if (displayCard is not null)
                    row = ManagerSingleton<CardDatabaseManager>.instance?.TryGetCardFromDatabase(displayCard.CardID);
            }
            catch
            {
            }

            string name;
            try
            {
                // Without a database row, the name comes from the archetype itself. If either path
                // throws, the name falls back to the card ID, or to StringTable.B() when there is
                // no display card.
                name = row is not null ? CardTextHelper.GetCardDisplayName(row) : cards.LocalizedCardName();
            }
            catch
            {
                name = displayCard?.CardID ?? StringTable.B();
            }

            var parts = new List<string> { name };
            int owned = 0;
            try
            {
                if (displayCard is not null)
                    owned = cards.TotalOwnedQuantityForSpecificCard(displayCard.CardID);
            }
            catch
            {
            }
            // A count of zero, or a count lookup that failed, both produce StringTable.b().
            parts.Add(owned > 0 ? string.Format(StringTable.C(), owned) : StringTable.b());

            try
            {
                if (cards.NewFlagStatus()) parts.Add(StringTable.c());
            }
            catch
            {
            }

            try
            {
                string number = displayCard?.DisplayCardNumber;
                if (!string.IsNullOrWhiteSpace(number)) parts.Add(StringTable.D() + number);
            }
            catch
            {
            }

            return string.Join(StringTable.d(), parts);
        }
    }

    /// <summary>
    /// Converts card rows into readable labels, detail lines and symbol-free text. Rarity, set,
    /// variant and prize lookups return null or an empty list instead of throwing.
    /// </summary>
    internal static class CardTextHelper
    {
        /// <summary>
        /// Used by ReplaceSymbolTag. The lookup key is lowercased before the search, and several
        /// different tags share StringTable.ah() as their spoken name.
        /// </summary>
        private static readonly Dictionary<string, string> SymbolNames = new Dictionary<string, string>
        {
            { StringTable.aB(), StringTable.z() },
            { StringTable.ab(), StringTable.u() },
            { StringTable.aC(), StringTable.V() },
            { StringTable.ac(), StringTable.v() },
            { StringTable.aD(), StringTable.X() },
            { StringTable.ad(), StringTable.y() },
            { StringTable.aE(), StringTable.x() },
            { StringTable.ae(), StringTable.W() },
            { StringTable.aF(), StringTable.Z() },
            { StringTable.af(), StringTable.Y() },
            { StringTable.aG(), StringTable.w() },
            { StringTable.ag(), StringTable.ag() },
            { StringTable.aH(), StringTable.ah() },
            { StringTable.aI(), StringTable.ah() },
            { StringTable.ai(), StringTable.ah() },
            { StringTable.aJ(), StringTable.ah() },
            { StringTable.aj(), StringTable.aK() },
            { StringTable.ak(), StringTable.aL() },
            { StringTable.al(), StringTable.aM() },
            { StringTable.am(), StringTable.aN() },
            { StringTable.an(), StringTable.aO() },
            { StringTable.ao(), StringTable.aP() }
        };

        private static readonly Regex SymbolTagRegex =
            new Regex(StringTable.ap(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex BraceTokenRegex =
            new Regex(StringTable.aQ(), RegexOptions.Compiled);

        /// <summary>
        /// A null row or an empty localized name gives StringTable.E(). The kind label is appended
        /// after StringTable.d() only when it is not empty.
        /// </summary>
        public static string GetCardDisplayName(CardDataRow row)
        {
            if (row is null) return StringTable.E();
            string name = row.LocalizedCardName;
            if (string.IsNullOrEmpty(name)) name = StringTable.E();
            string kind = GetCardKind(row);
            if (kind.Length <= 0) return name;
            return name + StringTable.d() + kind;
        }

        /// <summary>
        /// If the code already starts with StringTable.e(), only that code is tried. Otherwise
        /// StringTable.F() plus the lowercased code is tried first, then the raw code. For the code
        /// "Xy", the keys tried are F()+"xy" and then "Xy". The first result that cleans to
        /// non-empty text wins.
        /// </summary>
        public static string GetRarityLabel(ICardDataRow row)
        {
            try
            {
                string code = row?.Rarity?.LocRarityCode;
                if (string.IsNullOrWhiteSpace(code)) return null;
                code = code.Trim();
                string[] keys = code.StartsWith(StringTable.e())
                    ? new[] { code }
                    : new[] { StringTable.F() + code.ToLowerInvariant(), code };
                foreach (string key in keys)
                {
                    string text = LocalizationManager.Instance?.GetString(key);
                    if (string.IsNullOrWhiteSpace(text) || text.Contains(StringTable.a())) continue;
                    string cleaned = CleanLabel(text);
                    if (cleaned.Length > 0) return cleaned;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Applies three regex replacements, each replacing matches with StringTable.G(), then
        /// trims the result.
        /// </summary>
        private static string CleanLabel(string text)
        {
            text = Regex.Replace(text, StringTable.f(), StringTable.G());
            text = Regex.Replace(text, StringTable.g(), StringTable.G());
            return Regex.Replace(text, StringTable.H(), StringTable.G()).Trim();
        }

        /// <summary>
        /// Looks up StringTable.e() plus the lowercased set ID. If the localized text is blank,
        /// contains StringTable.a(), or cleans to empty, the trimmed raw set ID is returned. A
        /// blank ID or an exception gives null.
        /// </summary>
        public static string GetSetLabel(ICardDataRow row)
        {
            try
            {
                string setId = row?.CardSetID;
                if (string.IsNullOrWhiteSpace(setId)) return null;
                setId = setId.Trim();
                string text = LocalizationManager.Instance?.GetString(StringTable.e() + setId.ToLowerInvariant());
                if (!string.IsNullOrWhiteSpace(text) && !text.Contains(StringTable.a()))
                {
                    string cleaned = CleanLabel(text);
                    if (cleaned.Length > 0) return cleaned;
                }
                return setId;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The flags are tested in a fixed order and the first match wins. A variant with both 128
        /// and 1 set therefore returns StringTable.h(). A variant with none of the four tested
        /// flags gives null.
        /// </summary>
        public static string GetVariantLabel(ICardDataRow row)
        {
            if (row is null) return null;
            try
            {
                CardVariant variant = row.CardVariant;
                if (variant.HasFlag((CardVariant)128)) return StringTable.h();
                if (variant.HasFlag((CardVariant)64)) return StringTable.I();
                if (variant.HasFlag((CardVariant)1)) return StringTable.i();
                if (variant.HasFlag((CardVariant)32)) return StringTable.J();
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// With both parts present, the result is rarity, StringTable.d(), then variant. With one
        /// part, that part is returned alone. With neither, the result is null.
        /// </summary>
        public static string GetRarityWithVariant(ICardDataRow row)
        {
            string rarity = GetRarityLabel(row);
            string variant = GetVariantLabel(row);
            if (string.IsNullOrEmpty(rarity)) return variant;
            if (!string.IsNullOrEmpty(variant)) return rarity + StringTable.d() + variant;
            return rarity;
        }

        public static string GetNameWithVariant(CardDataRow row)
        {
            string name = GetCardDisplayName(row);
            string extra = GetRarityWithVariant((ICardDataRow)row);
            if (!string.IsNullOrEmpty(extra)) return name + StringTable.d() + extra;
            return name;
        }

        /// <summary>
        /// For Pokémon cards it adds an HP line and a typing, weakness, resistance and retreat
        /// line, using StringTable.K() for any missing part. Every card then gets special-rule
        /// lines and one line per action. A null row gives an empty list.
        /// </summary>
        public static List<string> GetDetailLines(CardDataRow row)
        {
            var lines = new List<string>();
            if (row is null) return lines;

            if (row.IsPokemonCard())
            {
                lines.Add(string.Format(StringTable.j(), row.HP));
                string typing = string.IsNullOrEmpty(row.CardTyping) ? StringTable.K() : row.CardTyping;
                string weakness = string.IsNullOrEmpty(row.WeaknessType)
                    ? StringTable.K()
                    : string.Format(StringTable.k(), row.WeaknessType, row.WeaknessAmount);
                string resistance = string.IsNullOrEmpty(row.ResistanceType)
                    ? StringTable.K()
                    : string.Format(StringTable.L(), row.ResistanceType, row.ResistanceAmount);
                lines.Add(string.Format(StringTable.l(), typing, weakness, resistance, row.RetreatCost));
            }

            // Passes null, so the prize count is derived from the card's format flags and never
            // overridden.
            lines.AddRange(GetSpecialRuleLines(row, null));

            foreach (CardDataRow.ActionInfo action in row.GetActionInfos())
            {
                if (action == null) continue;
                // Name, cost and damage plus StringTable.M() are joined with StringTable.d(). The
                // description follows after StringTable.m(), or stands alone if there are no other
                // parts. Actions that end up empty are skipped.
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(action.LocalizedName)) parts.Add(action.LocalizedName);
                string cost = DescribeCost(action.Cost);
                if (cost.Length > 0) parts.Add(cost);
                if (!string.IsNullOrEmpty(action.Damage)) parts.Add(action.Damage + StringTable.M());
                string line = string.Join(StringTable.d(), parts);
                if (!string.IsNullOrEmpty(action.LocalizedDescription))
                    line = line.Length > 0 ? line + StringTable.m() + action.LocalizedDescription : action.LocalizedDescription;
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Without a flags provider, the prize count defaults to 1. VMAX, TagTeam, VUNION and
        /// MegaEvolutionEx give 3. ex, EX, V, VSTAR and GX give 2. Everything else gives 1.
        /// prizeOverride replaces this result, and a prize line is added only for values of 2 or
        /// more.
        /// </summary>
        public static List<string> GetSpecialRuleLines(ICardDataRow row, int? prizeOverride = null)
        {
            var lines = new List<string>();
            if (row is null) return lines;
            try
            {
                var flags = ManagerSingleton<CardFormatManager>.instance?.FormatFlagsProvider;
                var cardFlags = row.CardFormatFlags;
                if (flags != null && cardFlags.HasFlag(flags.ACESPEC)) lines.Add(StringTable.N());

                int prizes = prizeOverride ?? (flags == null
                    ? 1
                    : cardFlags.HasFlag(flags.VMAX) || cardFlags.HasFlag(flags.TagTeam)
                        || cardFlags.HasFlag(flags.VUNION) || cardFlags.HasFlag(flags.MegaEvolutionEx)
                        ? 3
                        : cardFlags.HasFlag(flags.ex) || cardFlags.HasFlag(flags.EX) || cardFlags.HasFlag(flags.V)
                            || cardFlags.HasFlag(flags.VSTAR) || cardFlags.HasFlag(flags.GX)
                            ? 2
                            : 1);
                if (prizes >= 2) lines.Add(string.Format(StringTable.n(), prizes));
            }
            catch
            {
            }
            return lines;
        }

        /// <summary>
        /// Pokémon cards compare CardStage.ToString() against three stage names, fall back to
        /// StringTable.R(), then append StringTable.r(). Other cards map category 2 to S() and
        /// category 3 to s(); all other categories give R().
        /// </summary>
        private static string GetCardKind(CardDataRow row)
        {
            if (row.IsPokemonCard())
            {
                string stage = row.CardStage.ToString();
                string label;
                if (stage == StringTable.O()) label = StringTable.p();
                else if (stage == StringTable.o()) label = StringTable.Q();
                else if (stage == StringTable.P()) label = StringTable.q();
                else label = StringTable.R();
                return label + StringTable.r();
            }

            switch (row.Category)
            {
                case (CardCategory)2:
                    return StringTable.S();
                case (CardCategory)3:
                    return StringTable.s();
                default:
                    return StringTable.R();
            }
        }

        /// <summary>
        /// Counts only characters found in StringTable.T(); all others are ignored. If T()
        /// contained R and C, the cost "RRC" would count R as 2 and C as 1, and each count would be
        /// formatted with t(). A cost with no counted characters gives StringTable.R().
        /// </summary>
        private static string DescribeCost(string cost)
        {
            if (string.IsNullOrEmpty(cost)) return StringTable.R();

            var counts = new Dictionary<char, int>();
            foreach (char symbol in cost)
            {
                if (StringTable.T().IndexOf(symbol) < 0) continue;
                counts[symbol] = counts.TryGetValue(symbol, out int count) ? count + 1 : 1;
            }
            if (counts.Count == 0) return StringTable.R();

            var parts = new List<string>();
            foreach (KeyValuePair<char, int> entry in counts)
                parts.Add(string.Format(StringTable.t(), entry.Value, EnergyName(entry.Key)));
            return StringTable.U() + string.Join(StringTable.d(), parts);
        }

        /// <summary>
        /// Letters not listed here map to StringTable.aA().
        /// </summary>
        private static string EnergyName(char symbol)
        {
            switch (symbol)
            {
                case 'R': return StringTable.u();
                case 'G': return StringTable.V();
                case 'W': return StringTable.v();
                case 'L': return StringTable.W();
                case 'P': return StringTable.w();
                case 'F': return StringTable.X();
                case 'D': return StringTable.x();
                case 'M': return StringTable.Y();
                case 'Y': return StringTable.y();
                case 'N': return StringTable.Z();
                case 'C': return StringTable.z();
                default: return StringTable.aA();
            }
        }

        /// <summary>
        /// Null input returns StringTable.R(), and empty input is returned unchanged. Each regex
        /// runs only after a cheap check shows its trigger text is present.
        /// </summary>
        public static string ReplaceSymbols(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? StringTable.R();
            if (text.IndexOf('{') >= 0)
                text = BraceTokenRegex.Replace(text, ReplaceBraceToken);
            if (text.IndexOf(StringTable.aa(), StringComparison.OrdinalIgnoreCase) >= 0)
                text = SymbolTagRegex.Replace(text, ReplaceSymbolTag);
            return text;
        }

        /// <summary>
        /// Speaks the first character of the named group as an energy name, with StringTable.G() on
        /// either side.
        /// </summary>
        private static string ReplaceBraceToken(Match match)
        {
            return StringTable.G() + EnergyName(match.Groups[StringTable.DM()].Value[0]) + StringTable.G();
        }

        /// <summary>
        /// A tag missing from SymbolNames is replaced with StringTable.G() alone, so the tag is
        /// removed from the text.
        /// </summary>
        private static string ReplaceSymbolTag(Match match)
        {
            if (!SymbolNames.TryGetValue(match.Groups[StringTable.Dm()].Value.ToLowerInvariant(), out string name))
                return StringTable.G();
            return StringTable.G() + name + StringTable.G();
        }
    }

    /// <summary>
    /// Speaks the visible currency amounts when P is pressed, but not while a text field has focus.
    /// </summary>
    internal static class CurrencyHotkey
    {
        private static SpeechEngine speech;

        public static void SetHub(SpeechEngine engine)
        {
            speech = engine;
        }

        /// <summary>
        /// The speech engine must be set, the window must have focus, and P must have gone down on
        /// this frame.
        /// </summary>
        public static void HandleCurrencyHotkey()
        {
            if (speech == null || !Application.isFocused) return;
            if (!Input.GetKeyDown(KeyCode.P)) return;
            if (IsTextInputFocused()) return;
            string text = BuildCurrencyText();
            if (!string.IsNullOrWhiteSpace(text)) speech.Speak(text, true);
        }

        /// <summary>
        /// Takes the displays in group StringTable.aq(), skipping inactive, hidden or null
        /// displays. Only the first display of each currency type is kept. Entries are sorted by
        /// world x, so a display at x = -1 is read before one at x = 3.
        /// </summary>
        private static string BuildCurrencyText()
        {
            List<CurrencyDisplay> displays;
            try
            {
                displays = CurrencyDisplay.GetCurrencyDisplaysByGroup(StringTable.aq());
            }
            catch
            {
                return null;
            }
            if (displays == null || displays.Count == 0) return null;

            var entries = new List<(float X, string Text)>();
            var seen = new HashSet<CurrencyType>();
            foreach (CurrencyDisplay display in displays)
            {
                if (display == null || !display.isActiveAndEnabled || !display.IsVisible || !seen.Add(display.currencyType))
                    continue;
                string value = ReadCurrencyValue(display);
                if (string.IsNullOrWhiteSpace(value)) continue;
                string currency = ShopLabelText.GetCurrencyName(display.currencyType);
                string text = string.IsNullOrEmpty(currency) ? value : value + StringTable.G() + currency;
                entries.Add((display.transform.position.x, text));
            }
            if (entries.Count == 0) return null;

            return string.Join(StringTable.d(), entries.OrderBy(entry => entry.X).Select(entry => entry.Text));
        }

        private static string ReadCurrencyValue(CurrencyDisplay display)
        {
            // The value comes through reflection from a LocText field named by StringTable.aR(). A
            // missing field or blank text gives null, and that display is skipped.
            string text = GetFieldValue<LocText>(display, StringTable.aR())?.CurrentText;
            if (string.IsNullOrWhiteSpace(text)) return null;
            return StripTags(text).Trim();
        }

        private static bool IsTextInputFocused()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null) return false;
            return selected.GetComponent<InputField>() != null || selected.GetComponent<TMPro.TMP_InputField>() != null;
        }

        /// <summary>
        /// Drops everything from '&lt;' through the next '&gt;'. For example,
        /// "&lt;b&gt;500&lt;/b&gt;" becomes "500", and an unclosed '&lt;' drops the rest of the
        /// string. Text without '&lt;' is returned as is.
        /// </summary>
        private static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var builder = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char character in text)
            {
                if (character == '<') inTag = true;
                else if (character == '>') inTag = false;
                else if (!inTag) builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Walks up the base types because Type.GetField does not return private fields declared on
        /// a base class. A missing field, or a value that is not a T, gives null.
        /// </summary>
        private static T GetFieldValue<T>(object target, string fieldName) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target) as T;
            }
            return null;
        }
    }

    /// <summary>
    /// Number keys 1 to 9, on the top row or the keypad, activate the hub's navigation buttons in
    /// on-screen order.
    /// </summary>
    internal static class NavHotkeys
    {
        private static SpeechEngine speech;

        public static void SetHub(SpeechEngine engine)
        {
            speech = engine;
        }

        public static void HandleNumberHotkey()
        {
            if (speech == null || !Application.isFocused) return;

            int number = -1;
            // When several digits go down in the same frame, the lowest one wins.
            for (int digit = 1; digit <= 9; digit++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + (digit - 1)) || Input.GetKeyDown(KeyCode.Keypad1 + (digit - 1)))
                {
                    number = digit;
                    break;
                }
            }
            if (number < 0) return;
            if (IsTextInputFocused()) return;

            try
            {
                // Exceptions are logged so a failure here does not escape OnUpdate.
                PressNavButton(number);
            }
            catch (Exception ex)
            {
                FileLogger.LogError(string.Format(StringTable.ar(), ex));
            }
        }

        /// <summary>
        /// Reads the button groups from the hub controller through reflection and keeps only
        /// active, enabled buttons. After sorting them, it picks index number minus 1. Pressing 3
        /// with only two buttons does nothing. The button must also pass
        /// GridNavigator.IsHitByPointer.
        /// </summary>
        private static void PressNavButton(int number)
        {
            HUBTopController_L hub = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (hub == null) return;
            List<PersistentNavButtonGroup> groups = GetFieldValue<List<PersistentNavButtonGroup>>(hub, StringTable.aS());
            if (groups == null) return;

            var buttons = new List<(PersistentNavButtonGroup Group, Button Button)>();
            foreach (PersistentNavButtonGroup group in groups)
            {
                Button navButton = group != null ? group.navButton : null;
                if (navButton != null && navButton.isActiveAndEnabled) buttons.Add((group, navButton));
            }
            buttons.Sort(CompareByPosition);

            int index = number - 1;
            if (index >= buttons.Count) return;
            var (owner, button) = buttons[index];
            if (!GridNavigator.IsHitByPointer(button)) return;

            // A group that is already on, or a button that is not interactable, is announced
            // instead of clicked.
            if (owner.IsOn() || !button.IsInteractable())
            {
                speech.Speak(SelectableLabelResolver.GetNavGroupLabel(button), true);
                return;
            }

            FileLogger.Log(string.Format(StringTable.@as(), number, GridNavigator.GetLabel(button)));
            button.onClick?.Invoke();
        }

        private static int CompareByPosition((PersistentNavButtonGroup Group, Button Button) left, (PersistentNavButtonGroup Group, Button Button) right)
        {
            return SortKey(left.Button.transform).CompareTo(SortKey(right.Button.transform));
        }

        private static bool IsTextInputFocused()
        {
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected == null) return false;
            return selected.GetComponent<InputField>() != null || selected.GetComponent<TMPro.TMP_InputField>() != null;
        }

        /// <summary>
        /// Higher y sorts first, and within a row smaller x sorts first. For example, (x=50, y=100)
        /// gives -999950, which sorts before (x=0, y=50) at -500000.
        /// </summary>
        private static float SortKey(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }

        private static T GetFieldValue<T>(object target, string fieldName) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target) as T;
            }
            return null;
        }
    }
}
