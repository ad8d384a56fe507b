using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using UnityEngine.UI;
using MatchLogic;
using SharedLogicUtils.source.Logging;
using SharedSDKUtils;
using TPCI.Localization;
using TPCI.Rainier.Features.DeckManager;

namespace PokemonTCGLiveAccessibility.Screens
{
    // Deck select (the Decks tab's deck chooser): the screen honours its layout
    // instead of flattening everything into one list - a top icon strip, a
    // "deck grouping" tab strip, and the deck grid driven with spatial 2D movement,
    // plus the selected deck's options. Enter on a deck opens the deck editor.
    internal sealed class HUBDeckSelectScreen : IScreenHandler
    {
        public string Name { get { return "Decks"; } }

        private enum Section { Top, Tabs, Decks, Detail }

        private static HUBDeckSelectScreen _instance;
        private readonly ScreenRouter _router;
        private HUBDeckSelectController _controller;
        private bool _active;

        // Top strip (persistent nav buttons and settings) and the deck-grouping
        // tabs get plain keyboard navigators.
        private KeyboardNavigator _topNav;
        private KeyboardNavigator _tabsNav;
        // The selected deck's detail options: Set active, Edit, ….
        private KeyboardNavigator _detailNav;

        private Section _section = Section.Decks;

        // Ordered picks; -1 = the "Create a deck" tile.
        private readonly List<DeckSelectEntry> _entries = new List<DeckSelectEntry>();
        private int _deckIndex;

        // The create-a-deck control, resolved from the native GetDeckList() value.
        private Button _createButton;
        // Detail panel's "Set active" button, resolved from DeckDetailsPanel.setActiveDeckButtonParts.
        private Button _setActiveBtn;
        // Challenge/tournament context: the panel's native return-to-match button
        // (returnToFriendJoinMatchButton).
        private Button _returnButton;
        private bool _challengeMode;

        // Login/welcome tutorial (same treatment as MainMenuTabsScreen/HUBMyProfile).
        private readonly KeyboardNavigator _ftueNav;
        private Selectable _ftueShown;
        private bool _ftueLoggedRunning;

        // When the screen is paused (e.g. during the tutorial), record which
        // sub-item had focus so resume can snap back to it rather than landing
        // on the section's first item.
        private int _subIndexAtPause = -1;

        public HUBDeckSelectScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
            _ftueNav = new KeyboardNavigator(_router.Speech)
            {
                AllowTab = false,
                GroupName = "Tutorial",
            };
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new HUBDeckSelectScreen(router);
            var activate = AccessTools.Method(typeof(HUBDeckSelectController), "OnActivate");
            if (activate == null) { Log.Error("HUBDeckSelectScreen: OnActivate not found"); return; }
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBDeckSelectScreen), nameof(Activate_Postfix))));
            var deactivate = AccessTools.Method(typeof(HUBDeckSelectController), "OnDeactivate");
            if (deactivate != null)
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(HUBDeckSelectScreen), nameof(Deactivate_Postfix))));
            Log.Info("HUBDeckSelectScreen installed");
        }

        private static void Activate_Postfix(HUBDeckSelectController __instance)
        {
            if (_instance == null) return;
            _instance._controller = __instance;
            // OnActivate can fire again while the screen is already active. The controller
            // reference is still refreshed, but the router is not activated twice.
            if (_instance._active) return;
            _instance._active = true;
            _instance._router.Activate(_instance);
        }

        private static void Deactivate_Postfix(HUBDeckSelectController __instance)
        {
            // Only the controller this screen is bound to can deactivate it. A different
            // instance's OnDeactivate must not tear down the live one.
            if (_instance == null || !ReferenceEquals(_instance._controller, __instance) || !_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._controller = null;
        }

        public void OnEnter()
        {
            Rebuild();
            // While the tutorial owns focus, the screen name and section announcement are skipped
            // so they do not talk over it.
            if (PresentFtueIfActive(true)) return;
            _router.Speech.Say(Name, interrupt: true);
            // Entry lands on the deck tiles.
            EnterSection(Section.Decks, announce: true, interruptPrior: false);
        }

        public void OnResume()
        {
            Rebuild();
            if (PresentFtueIfActive(true)) return;
            // Snap back to the item that was focused before the screen was paused,
            // rather than the section's first item.
            RestoreSubFocus();
            ReAnnounce(interrupt: true);
        }

        public void OnExit()
        {
            // Record the currently focused sub-item (inside its section).
            // RestoreSubFocus reads this on resume.
            int sub;
            switch (_section)
            {
                case Section.Top:    sub = _topNav?.Index ?? -1;    break;
                case Section.Tabs:   sub = _tabsNav?.Index ?? -1;   break;
                case Section.Detail: sub = _detailNav?.Index ?? -1; break;
                default:             sub = -1;                      break;
            }
            _subIndexAtPause = sub;
        }

        private void RestoreSubFocus()
        {
            if (_subIndexAtPause < 0) return;
            var nav = _section == Section.Top ? _topNav
                    : _section == Section.Tabs ? _tabsNav
                    : _section == Section.Detail ? _detailNav
                    : null;
            // A saved index past the end of the rebuilt navigator is ignored, leaving its default
            // focus.
            if (nav != null && _subIndexAtPause < nav.Count)
                nav.FocusIndex(_subIndexAtPause, false, true);
        }

        public void RespeakAll()
        {
            Rebuild();
            ReAnnounce(interrupt: false);
        }

        public string StateSignature()
        {
            if (_controller == null) return "Decks|dead";
            return string.Format("Decks|{0}|{1}|{2}", _section, _deckIndex, _entries.Count);
        }

        public void Tick()
        {
            // The controller is cleared by Deactivate_Postfix. Once it is gone, the screen hands
            // itself back to the router rather than reading a destroyed controller every frame.
            if (_controller == null) { _active = false; _router.Deactivate(this); return; }
            if (!Application.isFocused) return;

            // FTUE step is in progress: keep the native focused button announced and
            // yield normal keyboard navigation.
            if (PresentFtueIfActive(interrupt: false)) { _ftueNav?.Tick(); return; }

            // Escape: nothing quits the deck manager, so Escape opens the overflow
            // menu instead. In a challenge/tournament context it leaves the deck
            // manager.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // In a challenge context, Escape leaves the deck manager. Otherwise it opens the
                // overflow menu and is consumed, so it never reaches the section navigators.
                if (_challengeMode && _controller != null)
                {
                    _controller.LeaveDeckManager();
                    return;
                }
                HUBOverflowMenuScreen.TryOpen();
                return;
            }

            // Tab / shift+Tab cycles top icons -> deck grouping -> decks -> selected
            // deck options; arrows work inside each section.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                CycleSection(back ? -1 : 1);
                return;
            }

            switch (_section)
            {
                case Section.Top:
                    // Up in the top strip does nothing; Down moves to the tabs.
                    TickStrip(_topNav,
                              up: null,
                              down: Section.Tabs);
                    break;
                case Section.Tabs:
                    TickStrip(_tabsNav, up: Section.Top, down: Section.Decks);
                    break;
                case Section.Detail:
                    TickDetail(); break;
                default:
                    TickDecks(); break;
            }
        }

        // --- Structure -----------------------------------------------------

        private void Rebuild()
        {
            if (_controller == null) return;

            // Top strip, reading order: the persistent nav buttons and the settings
            // icon; in a challenge context the return button goes first.
            var top = new List<Selectable>();
            var topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                var nav = ReadField<IEnumerable>(topController, "persistentNavButtons");
                if (nav != null)
                    foreach (var item in nav)
                    {
                        var b = item != null ? ReadField<Button>(item, "navButton") : null;
                        if (b != null && b.isActiveAndEnabled && b.IsInteractable()) top.Add(b);
                    }
                var settingsT = ReadField<Transform>(topController, "settingsButton");
                var settings = settingsT != null ? settingsT.GetComponent<Button>() : null;
                if (settings != null && settings.isActiveAndEnabled && settings.IsInteractable()) top.Add(settings);
            }
            top = top.OrderBy(s => ReadingOrder(s.transform)).ToList();

            _returnButton = ReadField<Button>(_controller, "returnToFriendJoinMatchButton");
            // Challenge mode is recomputed on every Rebuild from whether the native return button
            // is showing. It drives both the top strip's first item and what Escape does.
            _challengeMode = _returnButton != null && _returnButton.isActiveAndEnabled;
            // Inserting after the reading-order sort keeps the return button first regardless of
            // where it sits on screen.
            if (_challengeMode) top.Insert(0, _returnButton);

            _topNav = new KeyboardNavigator(_router.Speech) { AllowTab = false, AllowVertical = false, AllowHorizontal = true };
            _topNav.SetItems(top, TopLabel);
            // These settings are reapplied after SetItems, which suggests SetItems may reset the
            // navigator's layout.
            _topNav.AllowVertical = false; // top strip is a row
            _topNav.AllowHorizontal = true;

            // Deck grouping tabs.
            var grouping = ReadField<Component>(_controller, "deckGroupingToggleGroup");
            var tabs = grouping != null
                ? grouping.GetComponentsInChildren<Toggle>(false).Where(t => t.isActiveAndEnabled).Cast<Selectable>()
                    .OrderBy(s => ReadingOrder(s.transform)).ToList()
                : new List<Selectable>();
            _tabsNav = new KeyboardNavigator(_router.Speech) { AllowTab = false, RadioToggleMode = true, GroupName = "Deck grouping" };
            _tabsNav.SetItems(tabs, ToggleLabel);
            _tabsNav.AllowVertical = false; // grouping tabs are a row
            _tabsNav.AllowHorizontal = true;

            RebuildDetail();

            // Create a deck: the same control the native UI drives.
            _createButton = null;
            object dl = CallMethod<object>(_controller, "GetDeckList");
            if (dl != null)
            {
                var prefab = ReadField<GameObject>(dl, "createDeckPrefab");
                if (prefab != null)
                    _createButton = prefab.GetComponentInChildren<Button>(true);
            }
            // If the deck list exposes no create prefab, the fallback takes the first active grid
            // button that is not inside a deck entry.
            if (_createButton == null)
            {
                var grid = ReadField<Component>(_controller, "deckSelectGrid");
                if (grid != null)
                    _createButton = grid.GetComponentsInChildren<Button>(false)
                        .FirstOrDefault(b => b.GetComponentInParent<DeckSelectEntry>() == null);
            }
            Log.Info("Decks: create button = " + (_createButton != null
                ? _createButton.gameObject.name + " (active=" + _createButton.isActiveAndEnabled + ")"
                : "NOT FOUND"));

            RefreshEntries();
        }

        // The selected deck's options: the buttons and toggles of the current deck
        // panel plus its "Set active" button (setActiveDeckButtonParts.setActiveButton),
        // reached with Tab.
        private void RebuildDetail()
        {
            if (_controller == null) return;
            var panel = CallMethod<Component>(_controller, "GetDeckPanel");
            var items = new List<Selectable>();
            if (panel != null)
            {
                // Live options only; controls inside card stubs are left out.
                items = panel.GetComponentsInChildren<Selectable>(false)
                    .Where(s => s is Button || s is Toggle)
                    .Where(s => s.isActiveAndEnabled)
                    .Where(s => s.GetComponentInParent<CardStubParts>() == null)
                    .ToList();
                var setActiveParts = ReadField<Component>(panel, "setActiveDeckButtonParts");
                var setActiveCandidate = setActiveParts != null ? ReadField<Button>(setActiveParts, "setActiveButton") : null;
                _setActiveBtn = setActiveCandidate != null && setActiveCandidate.isActiveAndEnabled ? setActiveCandidate : null;
                // The set-active button is added only if the panel scan did not already include
                // it, so it is never listed twice.
                if (_setActiveBtn != null && !items.Contains(_setActiveBtn))
                    items.Add(_setActiveBtn);
            }
            // Reading order: top to bottom, left to right.
            items = items.OrderBy(s => ReadingOrder(s.transform)).ToList();

            _detailNav = new KeyboardNavigator(_router.Speech) { AllowTab = false, GroupName = "Deck options" };
            _detailNav.SetItems(items, DetailLabel);
            _detailNav.ForceFlatVertical(); // single column of options
            Log.Info(string.Format("Decks detail: {0} options [{1}]", items.Count, string.Join(", ", items.Select(i => i.gameObject.name))));
        }

        // The set-active control can read unlabelled ("button"); when its resolved
        // label carries no letters or is just "button", name it directly.
        private string DetailLabel(Selectable s)
        {
            if (_setActiveBtn != null && ReferenceEquals(s, _setActiveBtn))
            {
                string baseLabel = KeyboardNavigator.ResolveBaseLabel(s);
                // Any() is false on an empty label, so an empty resolved label also reads as "Set
                // active".
                if (!baseLabel.Any(char.IsLetter)
                    || baseLabel.Equals("button", StringComparison.OrdinalIgnoreCase))
                    return "Set active";
            }
            return KeyboardNavigator.DefaultLabel(s);
        }

        private void RefreshEntries()
        {
            _entries.Clear();
            object dl = CallMethod<object>(_controller, "GetDeckList");
            var active = dl != null ? ReadMember<IEnumerable>(dl, "ActiveDeckEntries") : null;
            if (active != null)
                foreach (var obj in active)
                    if (obj is DeckSelectEntry e) _entries.Add(e);
            // When the list shrinks, the index is clamped to the last deck. An empty list gives
            // -1, which is the Create tile.
            if (_deckIndex >= _entries.Count) _deckIndex = _entries.Count - 1;
        }

        private bool SectionHasContent(Section s)
        {
            switch (s)
            {
                case Section.Top:    return _topNav != null && _topNav.Count > 0;
                case Section.Tabs:   return _tabsNav != null && _tabsNav.Count > 0;
                // Decks always reports content, so EnterSection can fall back to it from an empty
                // section and never ends up with no section at all.
                case Section.Decks:  return true; // tile grid always exists (Create tile / cards)
                case Section.Detail: return _detailNav != null && _detailNav.Count > 0;
                default:             return false;
            }
        }

        // Tab / shift+Tab: jump to the next/previous non-empty section, announcing
        // its first item.
        private void CycleSection(int dir)
        {
            var order = new[] { Section.Top, Section.Tabs, Section.Decks, Section.Detail };
            int i = Array.IndexOf(order, _section);
            if (i < 0) i = 0;
            // The loop runs at most order.Length steps, so the last candidate is the current
            // section itself; if every other section is empty, Tab re-enters the current one, or
            // does nothing when it is empty as well.
            for (int step = 1; step <= order.Length; step++)
            {
                // Adding order.Length before the second modulo keeps the index non-negative for
                // shift+Tab: from Top (i = 0) with dir = -1 and step 1, (0 - 1) % 4 is -1 in C#,
                // and (-1 + 4) % 4 = 3 picks Detail.
                var c = order[((i + dir * step) % order.Length + order.Length) % order.Length];
                if (!SectionHasContent(c)) continue;
                EnterSection(c, announce: true, interruptPrior: true);
                return;
            }
        }

        // Entering a strip or the detail options lands on its first item; an empty
        // section falls back to the deck grid, which resumes the current deck (or
        // the first one / the Create tile when the index is out of range).
        private void EnterSection(Section s, bool announce, bool interruptPrior)
        {
            // Detail is rebuilt before the emptiness check, because its options depend on the deck
            // currently selected and may have changed since the last Rebuild.
            if (s == Section.Detail) RebuildDetail(); // reflect the current deck's options
            if (!SectionHasContent(s))
            {
                s = Section.Decks;
            }
            _section = s;
            switch (s)
            {
                case Section.Top:
                    _topNav?.FocusFirst(announce, interruptPrior); break;
                case Section.Tabs:
                    _tabsNav?.FocusFirst(announce, interruptPrior); break;
                case Section.Detail:
                    _detailNav?.FocusFirst(announce, interruptPrior); break;
                default:
                    // An index below -1 or past the end falls back to the first deck, or to the
                    // Create tile (-1) when there are no decks. -1 itself is kept, so the Create
                    // tile can be resumed.
                    DeckFocus(_deckIndex < -1 || _deckIndex >= _entries.Count
                        ? (_entries.Count > 0 ? 0 : -1) : _deckIndex, announce, interruptPrior);
                    break;
            }
        }

        private void ReAnnounce(bool interrupt)
        {
            switch (_section)
            {
                case Section.Top:    _topNav?.RefocusCurrent(announce: true, interrupt: true); break;
                case Section.Tabs:   _tabsNav?.RefocusCurrent(announce: true, interrupt: true); break;
                case Section.Detail: _detailNav?.RefocusCurrent(announce: true, interrupt: true); break;
                case Section.Decks:  AnnounceDeck(interrupt); break;
            }
        }

        // --- Deck grid (tile navigation: spatial 2D movement)

        private void TickDecks()
        {
            if (Input.GetKeyDown(KeyCode.RightArrow)) { MoveDeckSpatial(1, 0); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow))  { MoveDeckSpatial(-1, 0); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Only Up falls through to the grouping tabs when no tile lies above. Down with no
                // tile below stays put.
                if (!MoveDeckSpatial(0, 1)) EnterSection(Section.Tabs, announce: true, interruptPrior: true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { MoveDeckSpatial(0, -1); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (_deckIndex < 0)
                    // Run the controller's own create-a-deck handler.
                    CallMethod<object>(_controller, "CreateNewDeckButtonActions");
                else if (_deckIndex < _entries.Count)
                    OpenEditor(_entries[_deckIndex].storedDeck);
            }
        }

        // Grid = Create tile (when available) + _entries. Returns false when there is
        // no spatial neighbor in that direction (caller decides what Up/Down escape does).
        private bool MoveDeckSpatial(int dx, int dy)
        {
            bool hasCreate = _createButton != null && _createButton.isActiveAndEnabled;
            var pos = new List<Vector2>();
            if (hasCreate) pos.Add(KeyboardNavigator.WorldCenter(_createButton));
            foreach (var e in _entries) pos.Add(Center(e.transform));
            if (pos.Count == 0) return false;

            // The grid list puts the Create tile at position 0 when it is available, so a deck
            // index is shifted by one; _deckIndex = -1 (the Create tile) maps to position 0.
            int cur = (hasCreate ? 1 : 0) + _deckIndex;
            // A stale index (e.g. -1 while the Create tile is hidden, or past the end after the
            // deck list shrank) restarts the search from the first tile instead of throwing.
            if (cur < 0 || cur >= pos.Count) cur = 0;
            int next = SpatialPick(pos, cur, dx, dy);
            if (next < 0) return false;

            // The pick is shifted back to deck numbering, so picking position 0 while the Create
            // tile is shown sets _deckIndex to -1.
            DeckFocus(next - (hasCreate ? 1 : 0), announce: true, interrupt: true);
            return true;
        }

        private void OpenEditor(object deck)
        {
            // Routes through the controller's own editor path.
            try
            {
                var m = typeof(HUBDeckSelectController).GetMethod("OpenDeckEditorForDeck", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) m.Invoke(_controller, new object[] { deck });
                else Log.Warn("Decks: OpenDeckEditorForDeck not found");
            }
            catch (Exception e)
            {
                Log.Warn("Decks: open editor failed: " + e.Message);
            }
        }

        private void TickDetail()
        {
            _detailNav?.Tick();
        }

        // Top / tabs strips: Up/Down move to the given section (if any); other keys
        // go to the strip's navigator.
        private void TickStrip(KeyboardNavigator nav, Section? up, Section? down)
        {
            if (nav == null) return;
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (up != null) EnterSection(up.Value, announce: true, interruptPrior: true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (down != null) EnterSection(down.Value, announce: true, interruptPrior: true);
                return;
            }
            nav.Tick();
        }

        // --- Geometry, selection, announcements ----------------------------

        private static Vector2 Center(Transform t)
        {
            if (t is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the rect's
                // visual centre whatever its pivot is.
                return (c[0] + c[2]) * 0.5f;
            }
            var p = t.position;
            return new Vector2(p.x, p.y);
        }

        private static int SpatialPick(IReadOnlyList<Vector2> pos, int cur, float dx, float dy)
        {
            Vector2 c = pos[cur];
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < pos.Count; i++)
            {
                if (i == cur) continue;
                float ex = pos[i].x - c.x, ey = pos[i].y - c.y;
                // along is the distance in the requested direction. Candidates within 2 world
                // units, or behind the current tile, are skipped, so tiles in the same row or
                // column are not picked by a sideways move.
                float along = ex * dx + ey * dy;
                // Because world Y grows upward, Up passes dy = +1 and Down passes dy = -1.
                if (along <= 2f) continue;
                float across = Mathf.Abs(ex * dy - ey * dx);
                // Sideways offset counts 2.5 times as much as forward distance, so the nearest
                // tile in the same row or column wins over a closer diagonal one. For example,
                // with dx = 1, a tile 10 right and 0 across scores 10, while one 4 right and 4
                // across scores 4 + 10 = 14.
                float score = along + across * 2.5f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        // Deck picks select the deck without committing - Enter is what opens the editor.
        private void DeckFocus(int index, bool announce, bool interrupt)
        {
            _deckIndex = index;
            if (index >= 0 && index < _entries.Count)
            {
                // Focusing a deck triggers the entry's own click report so the native panel
                // follows the selection. A failure is logged and the deck is still announced.
                try { _entries[index].ReportDeckOptionClicked(); }
                catch (Exception e) { Log.Warn("Decks: select failed: " + e.Message); }
            }
            if (announce) AnnounceDeck(interrupt);
        }

        private void AnnounceDeck(bool interrupt)
        {
            if (_deckIndex < 0)
            {
                _router.Speech.Say(Loc("deck_manager_create_a_deck", "Create a deck"), interrupt);
                return;
            }
            if (_deckIndex >= _entries.Count) return;
            var e = _entries[_deckIndex];
            var deck = e.storedDeck;
            string name = e.DeckName;

            bool valid = false;
            // If validity cannot be determined, the deck is read as "invalid".
            try { valid = deck.IsValid(HUBGameModeController.gameMode, (SharedLogicUtils.source.Logging.ILogger)null); }
            catch { /* validity unknown; announce without the claim */ }
            string status = valid ? "valid" : "invalid";

            var extra = new List<string>();
            bool anyActive = false;
            try
            {
                foreach (var mode in HUBGameModeController.GetOrderedGameModes())
                {
                    if (!HUBDeckSelectController.IsActiveDeckForMode(mode, deck)) continue;
                    anyActive = true;
                    string n = Loc(HUBGameModeController.GetGameModeLocString(mode), "");
                    if (!string.IsNullOrWhiteSpace(n)) extra.Add(n.Trim());
                }
            }
            catch { /* mode enumeration is best-effort */ }
            // Mode names are listed when localized. If modes are active but none had a readable
            // name, just "active" is said.
            if (extra.Count > 0) status += ", active for " + Conjoin(extra);
            else if (anyActive) status += ", active";

            // Position is 1-based over the decks only; the Create tile is not counted.
            _router.Speech.Say(Announce.Item(name + ", " + status, null, _deckIndex + 1, _entries.Count), interrupt);
        }

        private static string Conjoin(List<string> parts)
        {
            if (parts.Count == 0) return "";
            if (parts.Count == 1) return parts[0];
            if (parts.Count == 2) return parts[0] + " and " + parts[1];
            // Three or more names are joined with commas and a final " and ": "A, B and C".
            return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        // --- FTUE ---------------------------------------------------------

        private bool PresentFtueIfActive(bool interrupt)
        {
            if (FTUEHook.FtueIsRunning && !_ftueLoggedRunning)
            {
                _ftueLoggedRunning = true;
                Log.Info("Decks: FTUE running, focus=" + (FTUEHook.FocusedElement != null ? FTUEHook.FocusedElement.gameObject.name : "none"));
            }
            // The log flag resets when the tutorial ends, so the next run is logged again.
            if (!FTUEHook.FtueIsRunning) _ftueLoggedRunning = false;
            var el = FTUEHook.FtueIsRunning ? FTUEHook.FocusedElement : null;
            if (el == null || !el.isActiveAndEnabled)
            {
                _ftueShown = null;
                return false;
            }
            // The single-item tutorial navigator is rebuilt and announced only when the
            // highlighted element changes, not every frame.
            if (!ReferenceEquals(el, _ftueShown))
            {
                _ftueShown = el;
                _ftueNav.RadioToggleMode = el is Toggle;
                _ftueNav.SetItems(new List<Selectable>() { el }, null);
                _ftueNav.FocusFirst(announce: true, interruptPrior: interrupt);
                Log.Info("Decks: presenting FTUE focus '" + el.gameObject.name + "'");
            }
            return true;
        }

        private string TopLabel(Selectable s)
        {
            if (ReferenceEquals(s, _returnButton))
                return "Return to battle request";
            return PokemonTCGLiveAccessibility.Util.UiLabels.TopNavLabel(s);
        }

        private static string ToggleLabel(Selectable s)
        {
            var tmp = s.GetComponentInChildren<TMP_Text>(false);
            string label = tmp != null && !string.IsNullOrWhiteSpace(tmp.text) ? tmp.text : s.gameObject.name;
            string state = s is Toggle t && t.isOn ? "selected" : "not selected";
            return label + ", " + state;
        }

        // --- Reflection helpers (same as HUBTopLeftNavScreen) ---------------

        private static string Loc(string id, string fallback)
        {
            try
            {
                var s = LocalizationManager.Instance?.GetString(id);
                // A localized string containing "(Missing)" is treated as absent, so the caller's
                // fallback is spoken instead.
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("(Missing)")) return s;
            }
            catch { /* fall back */ }
            return fallback;
        }

        /// <summary>
        /// These helpers walk base types because GetField and GetProperty with NonPublic do not
        /// return private members declared on a base class.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class
        {
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                var f = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static T ReadMember<T>(object instance, string name) where T : class
        {
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return p.GetValue(instance) as T;
                var f = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }

        private static T CallMethod<T>(object instance, string name) where T : class
        {
            for (var type = instance.GetType(); type != null; type = type.BaseType)
            {
                // Only parameterless overloads are matched.
                var m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) return m.Invoke(instance, null) as T;
            }
            return null;
        }

        // Lower = earlier: rows top to bottom, left to right within a row.
        private static float ReadingOrder(Transform t)
        {
            var p = t.position;
            // Y is weighted 10000 so any height difference outweighs horizontal position. This
            // holds only while x differences stay under 10000 world units per unit of y.
            return -p.y * 10000f + p.x;
        }
    }
}
