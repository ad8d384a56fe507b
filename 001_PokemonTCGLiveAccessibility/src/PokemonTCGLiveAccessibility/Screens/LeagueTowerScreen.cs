/*
 * Gives keyboard and speech access to the League Tower page. Harmony postfixes on the tower
 * controller's OnActivate and OnDeactivate register and remove this handler with the router. While
 * it is registered, OnEnter, OnResume, RespeakAll and Tick rebuild three sections: the shared top
 * toolbar, the header buttons, and a flat list of ladder ranks read from the season's league
 * configuration. Tick sends keys to the focused section. Tab and the arrows move between sections,
 * and Enter on a rank opens its league's rewards overlay. The sections share _section, _tierIndex
 * and the saved strip index, so focus survives rebuilds and popups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.DataTypes.RankProgression.ConfigContent;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;
using RainierClientSDK.source.SeasonRank;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TPCI.Localization;

namespace PokemonTCGLiveAccessibility.Screens
{
    // League Tower page: persistent top nav (back/settings), a header strip
    // (season title, timer, info, back, season chest), and the ladder of leagues and
    // their ranks. The ladder is read from the season's league configuration; Enter on
    // a rank opens the rewards overlay of its league.
    internal sealed class LeagueTowerScreen : IScreenHandler
    {
        /// <summary>
        /// The Harmony postfixes are static, so they reach the live handler through this reference,
        /// which the constructor sets.
        /// </summary>
        private static LeagueTowerScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// Holds the controller passed to the most recent OnActivate. It is cleared on
        /// deactivation, and Tick treats null as a dead page.
        /// </summary>
        private HUBLeagueTowerController _controller;
        /// <summary>
        /// Guards the router so that repeated OnActivate calls register the handler only once, and
        /// OnDeactivate or Tick remove it only once.
        /// </summary>
        private bool _active;
        private KeyboardNavigator _topNav;
        private KeyboardNavigator _headerNav;

        private enum Section { Top, Header, Ladder }
        private Section _section = Section.Ladder;

        // ---- The ladder flattened in reading order: league then rank, so
        // left/right walks every rank in turn. ----
        private sealed class Tier
        {
            public int LeagueIndex;
            public string League = "";
            public string Rank = "";
            /// <summary>
            /// Copied from the rank's expLimit. RebuildLadder compares it with the current rank's
            /// expLimit to decide "achieved".
            /// </summary>
            public uint Threshold;
            public string Status = ""; // "current rank" / "achieved" / "locked"
        }
        private readonly List<Tier> _tiers = new List<Tier>();
        private int _tierIndex = -1;   // -1 until the first build lands on the current rank
        /// <summary>
        /// Index inside the Top or Header strip when the page was left, or -1 when focus was on the
        /// ladder, which keeps its own _tierIndex.
        /// </summary>
        private int _subIndexAtPause = -1;

        public LeagueTowerScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// Only the OnActivate patch is required. Without the OnDeactivate patch, Tick still
        /// removes the handler once the controller's object goes inactive.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new LeagueTowerScreen(router);
            MethodInfo activate = AccessTools.Method(typeof(HUBLeagueTowerController),
                "OnActivate", new Type[] { typeof(HUBGroupController) });
            if (activate == null) { Log.Error("LeagueTowerScreen: OnActivate not found"); return; }
            harmony.Patch(activate, postfix: new HarmonyMethod(
                typeof(LeagueTowerScreen).GetMethod("Activate_Postfix",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            MethodInfo deactivate = AccessTools.Method(typeof(HUBLeagueTowerController),
                "OnDeactivate", new Type[] { typeof(HUBGroupController) });
            if (deactivate != null)
                harmony.Patch(deactivate, postfix: new HarmonyMethod(
                    typeof(LeagueTowerScreen).GetMethod("Deactivate_Postfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
            Log.Info("LeagueTowerScreen installed");
        }

        /// <summary>
        /// The controller is recorded on every activation, but the router is told only on the first
        /// one since the last deactivation.
        /// </summary>
        private static void Activate_Postfix(HUBLeagueTowerController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
        }

        private static void Deactivate_Postfix(HUBLeagueTowerController __instance)
        {
            if (_instance == null) return;
            // Ignores a deactivation from a different controller instance, or one that arrives
            // when the handler is already inactive.
            if (_instance._controller != __instance || !_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        public string Name { get { return "League tower"; } }

        public void OnEnter()
        {
            // Rebuild must run first so the navigators and tiers exist. The summary interrupts
            // earlier speech. The section focus that follows passes no interrupt, so it does not
            // cut the summary off.
            Rebuild();
            _router.Speech.Say(SummaryOnEnter(), true);
            EnterSection(DefaultSection(), true);
        }

        // Popups return to this controller: land where you were.
        public void OnResume()
        {
            // Rebuild replaces both navigators, so the saved strip index is reapplied afterwards.
            // The ladder index survives on its own because RebuildLadder keeps it while in range.
            Rebuild();
            RestoreSubFocus();
            ReAnnounce(true);
        }

        public void OnExit()
        {
            // Saves the strip index only for Top or Header. The ladder stores -1, so
            // RestoreSubFocus does nothing there.
            _subIndexAtPause = _section == Section.Top
                ? (_topNav != null ? _topNav.Index : -1)
                : (_section == Section.Header
                    ? (_headerNav != null ? _headerNav.Index : -1) : -1);
        }

        public void RespeakAll()
        {
            Rebuild();
            ReAnnounce(false);
        }

        public string StateSignature()
        {
            // The signature changes when the section, the focused tier or the number of tiers
            // changes, and becomes "League|dead" once the controller is gone.
            if (_controller == null) return "League|dead";
            return "League|" + _section + "|" + _tierIndex + "|" + _tiers.Count;
        }

        public void Tick()
        {
            // Removes itself when the controller has been destroyed or hidden, even if no
            // OnDeactivate postfix fired.
            if (_controller == null || !_controller.gameObject.activeInHierarchy)
            {
                _active = false;
                _router.Deactivate(this);
                _controller = null;
                return;
            }
            // Keys are ignored while the game window is not focused.
            if (!Application.isFocused) return;

            // Escape and Backspace leave the page from any section, before section-specific keys
            // are read.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                GoBack();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                CycleSection(back ? -1 : +1);
                return;
            }

            switch (_section)
            {
                // Top has nothing above it. Header sits between Top and the ladder for Up and
                // Down.
                case Section.Top: TickStrip(_topNav, null, Section.Header); break;
                case Section.Header: TickStrip(_headerNav, Section.Top, Section.Ladder); break;
                case Section.Ladder: TickLadder(); break;
            }
        }

        // ---- Catalogue ----

        private void Rebuild()
        {
            if (_controller == null) return;

            // Persistent top nav: the same toolbar on every controller.
            var topBtns = new List<Selectable>();
            // The toolbar belongs to a separate top controller found in the scene, not to the
            // tower controller.
            var persist = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (persist != null)
            {
                // Each persistent entry holds its Button in a "navButton" field. Only buttons that
                // are active, enabled and interactable are kept.
                var entries = ReadField<IEnumerable>(persist, "persistentNavButtons");
                if (entries != null)
                    foreach (var e in entries)
                    {
                        var b = e != null ? ReadField<Button>(e, "navButton") : null;
                        if (b != null && b.isActiveAndEnabled && b.IsInteractable()) topBtns.Add(b);
                    }
                var sb = ReadField<Transform>(persist, "settingsButton");
                var settingsBtn = sb != null ? sb.GetComponent<Button>() : null;
                if (settingsBtn != null && settingsBtn.isActiveAndEnabled && settingsBtn.IsInteractable())
                    topBtns.Add(settingsBtn);
            }
            // Sorts into screen reading order, top row first and then left to right.
            topBtns = topBtns.OrderBy(s => ReadingOrder(s.transform)).ToList();

            _topNav = new KeyboardNavigator(_router.Speech)
            {
                AllowTab = false, AllowVertical = false, AllowHorizontal = true
            };
            _topNav.SetItems(topBtns, UiLabels.TopNavLabel);
            _topNav.AllowVertical = false;
            _topNav.AllowHorizontal = true;

            // Header strip: season info and the page-level actions.
            var topSet = new HashSet<Selectable>(topBtns);
            // The header takes every active button under the tower controller except toolbar
            // buttons and anything inside a LeagueRankGroupParts. The ladder is spoken from
            // configuration instead.
            var headerBtns = _controller.GetComponentsInChildren<Button>(false)
                .Where(b => b.isActiveAndEnabled && !topSet.Contains(b)
                    && b.GetComponentInParent<LeagueRankGroupParts>() == null)
                .Cast<Selectable>()
                .OrderBy(s => ReadingOrder(s.transform)).ToList();
            _headerNav = new KeyboardNavigator(_router.Speech)
            {
                AllowTab = false, GroupName = "League options"
            };
            _headerNav.SetItems(headerBtns, HeaderLabel);
            _headerNav.ForceFlatHorizontal();
            Log.Info("League tower header: " + headerBtns.Count + " buttons [" +
                string.Join(", ", headerBtns.Select(b => b.gameObject.name).ToArray()) + "]");

            RebuildLadder();
        }

        private void RebuildLadder()
        {
            _tiers.Clear();
            // Without the static season configuration the tier list stays empty, and
            // DefaultSection then starts on the header.
            LeagueConfigContent lc = HUBLeagueTowerController.seasonConfigContent != null
                ? HUBLeagueTowerController.seasonConfigContent.leagueConfigContent : null;
            List<LeagueData> leagues = lc != null ? lc.leagueData : null;
            if (lc == null || leagues == null) return;

            uint currentEXP = SeasonRank.exp;
            RankData current = null;
            // If the rank lookup throws, current stays null and every tier is reported as
            // "locked".
            try { current = lc.GetRankByEXP(currentEXP); } catch { }
            int currentIndex = -1;

            for (int li = 0; li < leagues.Count; li++)
            {
                LeagueData league = leagues[li];
                if (league == null || league.rankData == null) continue;
                string leagueName = Loc(league.leagueName);
                // One entry per rank.
                foreach (RankData rd in league.rankData)
                {
                    if (rd == null) continue;
                    string status;
                    // Matches the current rank by reference. Other ranks are "achieved" when their
                    // expLimit is at or below the current one. With a current limit of 500, a rank
                    // at 300 is achieved and one at 800 is locked.
                    if (current != null && rd == current) { status = "current rank"; currentIndex = _tiers.Count; }
                    else if (current != null && rd.expLimit <= current.expLimit) status = "achieved";
                    else status = "locked";
                    _tiers.Add(new Tier
                    {
                        LeagueIndex = li,
                        League = leagueName,
                        Rank = Loc(rd.rankName),
                        Threshold = rd.expLimit,
                        Status = status,
                    });
                }
            }
            // An index still in range is kept across rebuilds. Only -1 or an out-of-range index
            // moves to the current rank, or to 0 when no rank matched. For example, index 15 with
            // 12 tiers moves to the current rank.
            if (_tierIndex < 0 || _tierIndex >= _tiers.Count)
                _tierIndex = currentIndex >= 0 ? currentIndex : 0;
        }

        private Section DefaultSection()
        {
            if (_tiers.Count > 0) return Section.Ladder;
            return Section.Header;
        }

        private bool SectionHasContent(Section s)
        {
            switch (s)
            {
                case Section.Top: return _topNav != null && _topNav.Count > 0;
                case Section.Header: return _headerNav != null && _headerNav.Count > 0;
                case Section.Ladder: return _tiers.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// Steps through Top, Header and Ladder in the given direction, skipping empty sections.
        /// The third attempt reaches the starting section again, so nothing happens only when all
        /// three are empty.
        /// </summary>
        private void CycleSection(int dir)
        {
            Section[] order = new Section[] { Section.Top, Section.Header, Section.Ladder };
            int idx = Array.IndexOf(order, _section);
            if (idx < 0) idx = 0;
            for (int attempt = 1; attempt <= order.Length; attempt++)
            {
                // The double modulo keeps negative steps in range. From Top (0) going back,
                // ((0-1)%3+3)%3 = 2 reaches Ladder.
                int n = ((idx + dir * attempt) % order.Length + order.Length) % order.Length;
                if (SectionHasContent(order[n]))
                {
                    EnterSection(order[n], true, true);
                    return;
                }
            }
        }

        private void EnterSection(Section s, bool announce,
            bool interruptPrior = false)
        {
            // An empty target falls back to the ladder, or to the header when there is no ladder.
            if (!SectionHasContent(s))
            {
                s = SectionHasContent(Section.Ladder) ? Section.Ladder : Section.Header;
            }
            _section = s;
            switch (s)
            {
                case Section.Top:
                    if (_topNav != null) _topNav.FocusFirst(announce, interruptPrior);
                    break;
                case Section.Header:
                    if (_headerNav != null) _headerNav.FocusFirst(announce, interruptPrior);
                    break;
                case Section.Ladder:
                    TierFocus(_tierIndex, announce, interruptPrior);
                    break;
            }
        }

        /// <summary>
        /// The strips always refocus with both flags set. Only the ladder announcement follows the
        /// interrupt argument.
        /// </summary>
        private void ReAnnounce(bool interrupt)
        {
            switch (_section)
            {
                case Section.Top:
                    if (_topNav != null) _topNav.RefocusCurrent(true, true);
                    break;
                case Section.Header:
                    if (_headerNav != null) _headerNav.RefocusCurrent(true, true);
                    break;
                case Section.Ladder:
                    AnnounceTier(interrupt);
                    break;
            }
        }

        private void RestoreSubFocus()
        {
            if (_subIndexAtPause < 0) return;
            KeyboardNavigator nav =
                _section == Section.Top ? _topNav :
                (_section == Section.Header ? _headerNav : null);
            // Checked against the new count because the rebuilt strip may have fewer buttons than
            // before.
            if (nav != null && _subIndexAtPause < nav.Count)
                nav.FocusIndex(_subIndexAtPause, false, true);
        }

        private void TickStrip(KeyboardNavigator nav, Section? up, Section? down)
        {
            if (nav == null) return;
            // Up and Down are consumed even when there is no section to move to, so the strip
            // navigator never receives them.
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (up != null) EnterSection(up.Value, true, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (down != null) EnterSection(down.Value, true, true);
                return;
            }
            nav.Tick();
        }

        /// <summary>
        /// The ladder handles no Down key. Up goes to the header, or to the top toolbar when the
        /// header is empty.
        /// </summary>
        private void TickLadder()
        {
            if (Input.GetKeyDown(KeyCode.RightArrow)) { MoveTier(+1); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { MoveTier(-1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (SectionHasContent(Section.Header)) EnterSection(Section.Header, true, true);
                else if (SectionHasContent(Section.Top)) EnterSection(Section.Top, true, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                OpenTierRewards();
        }

        private void MoveTier(int dir)
        {
            int next = _tierIndex + dir;
            // Movement stops at either end of the ladder and does not wrap.
            if (next < 0 || next >= _tiers.Count) return;
            TierFocus(next, true, true);
        }

        private void TierFocus(int index, bool announce, bool interrupt = false)
        {
            if (index < 0 || index >= _tiers.Count) return;
            _tierIndex = index;
            if (announce) AnnounceTier(interrupt);
        }

        private void AnnounceTier(bool interrupt)
        {
            if (_tierIndex < 0 || _tierIndex >= _tiers.Count) return;
            Tier t = _tiers[_tierIndex];
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(t.League)) parts.Add(t.League);
            if (!string.IsNullOrWhiteSpace(t.Rank)) parts.Add(t.Rank);
            // Uses the singular only for exactly 1. A threshold of 1200 reads "1200 points".
            parts.Add(t.Threshold == 1 ? "1 point" : t.Threshold + " points");
            parts.Add(t.Status);
            // The position is spoken one-based, so tier index 0 of 12 reads as item 1 of 12.
            _router.Speech.Say(Announce.Item(string.Join(", ", parts),
                null, _tierIndex + 1, _tiers.Count), interrupt);
        }

        private void OpenTierRewards()
        {
            // Opens the overlay by league index, so every rank of a league opens the same overlay.
            if (_controller == null || _tierIndex < 0 || _tierIndex >= _tiers.Count) return;
            try { _controller.OpenLeagueRewardOverlay(_tiers[_tierIndex].LeagueIndex); }
            catch (Exception e) { Log.Warn("League tower: open rewards failed: " + e.Message); }
        }

        private void GoBack()
        {
            // Back always opens the play screen through the main menu controller. Any exception is
            // logged and the page stays open.
            try { ManagerSingleton<RainierManager>.instance._mainMenuController.OpenPlayScreen(); }
            catch (Exception e) { Log.Warn("League tower: back failed: " + e.Message); }
        }

        private string SummaryOnEnter()
        {
            // Parts that come back blank are dropped, so the summary may be just the page name
            // followed by the rank status.
            var parts = new List<string> { Name };
            if (_controller != null)
            {
                // Title and timer text are read through private fields of the controller, and of
                // its timer component.
                string title = LocOf(ReadField<LocText>(_controller, "seasonTitleText"));
                if (!string.IsNullOrWhiteSpace(title)) parts.Add(title);
                // The timer lives one level down, on the season timer component.
                var tile = ReadField<Component>(_controller, "seasonTimer");
                string time = tile != null ? LocOf(ReadField<LocText>(tile, "timeLeftText")) : null;
                if (!string.IsNullOrWhiteSpace(time)) parts.Add(time);
            }
            string rank = RankReader.Status();
            if (!string.IsNullOrWhiteSpace(rank)) parts.Add(rank);
            return string.Join(". ", parts);
        }

        // ---- Labels ----

        // Header strip buttons: some are icon only. Buttons with letter-bearing text
        // keep the standard label; the others are named from their object name.
        private static string HeaderLabel(Selectable s)
        {
            // Only active text children count. Any text containing a letter means the button has a
            // readable label.
            foreach (var t in s.GetComponentsInChildren<TMP_Text>(false))
            {
                if (!string.IsNullOrEmpty(t.text) && t.text.Any(char.IsLetter))
                    return KeyboardNavigator.DefaultLabel(s);
            }
            string name = s.gameObject.name.ToLowerInvariant();
            // The back words are tested first, so an object name containing both "back" and "info"
            // is read as "Back".
            if (name.Contains("back") || name.Contains("return") || name.Contains("exit")) return "Back";
            if (name.Contains("info")) return "Season information";
            return KeyboardNavigator.DefaultLabel(s);
        }

        // ---- Reflection helpers ----

        private static string Loc(string id)
        {
            // Returns "" for a blank id, for a lookup that throws, or for text marked "(Missing)".
            // AnnounceTier then leaves that part out.
            if (string.IsNullOrWhiteSpace(id)) return "";
            try
            {
                string v = LocalizationManager.Instance?.GetString(id);
                if (!string.IsNullOrWhiteSpace(v) && !v.Contains("(Missing)")) return v.Trim();
            }
            catch { }
            return "";
        }

        // A LocText's CurrentText is the displayed value.
        private static string LocOf(LocText t)
        {
            // Blank displayed text becomes null so callers can skip it with IsNullOrWhiteSpace.
            string s = t != null ? t.CurrentText : null;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            // Walks up the base types because GetField on a derived type does not return private
            // fields declared in a base class. A field of the wrong type yields null through the
            // "as" cast.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static float ReadingOrder(Transform t)
        {
            Vector3 p = t.position;
            // Height outweighs x by a factor of 10000, and y is negated so higher items sort
            // first. A button at (100, 50) scores -499900 and one at (20, 40) scores -399980, so
            // the higher one comes first.
            return -p.y * 10000f + p.x;
        }
    }
}
