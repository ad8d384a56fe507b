/*
 * Gives the deck-select screen keyboard and speech navigation. Harmony postfixes on the
 * controller's Activate and Deactivate push this navigator onto the screen manager and remove it
 * again. Whenever it is activated, focused or exited, it rebuilds four focus groups by reflection
 * over the live game objects: the top controls, the card-type toggles, the deck list and the
 * action panel. Reset reads key presses: Tab cycles the groups, Escape leaves or dismisses, and
 * arrows move within a group or, in the deck list, to the nearest card on screen. While an FTUE
 * focused element is active, only that element is navigable.
 */
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using Localization2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using TPCI.Localization;
using TPCI.Rainier.Features.DeckManager;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2
{
    /// <summary>Accessible deck-select screen: top controls, filter toggles, the deck list and the deck actions.</summary>
    internal sealed partial class DeckSelectNavigator : INamedTarget
    {
        /// <summary>
        /// Set by the constructor so the static Harmony postfixes can reach the single navigator
        /// instance.
        /// </summary>
        private static DeckSelectNavigator Instance;
        private readonly ScreenManager _manager;
        private HUBDeckSelectController _controller;
        private bool _isActive;
        /// <summary>
        /// Selects which group Reset routes keys to; the deck list is also the fallback when any
        /// other group is empty.
        /// </summary>
        private NavGroup _focus = NavGroup.DeckList;
        private GridNavigator _controlGroup;
        private GridNavigator _titleGroup;
        private GridNavigator _actionGroup;
        private Button _actionButton;
        private Button _secondaryActionButton;
        private Button _emptyDeckButton;
        private Button _backButton;
        private bool _hasTitleActions;
        private readonly List<DeckSelectEntry> _entries = new List<DeckSelectEntry>();
        /// <summary>
        /// Index into _entries; -1 means the create-deck button placed before the first entry.
        /// </summary>
        private int _entryIndex;
        /// <summary>
        /// Group index recorded by Enter and reapplied by RestoreIndex; -1 means nothing to
        /// restore.
        /// </summary>
        private int _savedIndex = -1;
        private GridNavigator _ftueSpeech;
        /// <summary>
        /// Last FTUE element announced, so the same element is not set up and spoken again on every
        /// call.
        /// </summary>
        private Selectable _lastFtueTarget;
        private bool _ftueActive;

        public string Name => StringTable.Kq();

        private enum NavGroup { Top, Toggles, DeckList, Actions }

        public DeckSelectNavigator(ScreenManager manager)
        {
            _manager = manager;
            Instance = this;
            // The FTUE navigator is created once here and reused; the other groups are recreated
            // by BuildControls each time.
            _ftueSpeech = new GridNavigator(_manager.Speech) { AllowTab = false, GroupName = StringTable.cJ() };
        }

        /// <summary>
        /// The constructor stores itself in Instance, so the new object does not need to be kept
        /// here. If Activate cannot be found, nothing is patched; a missing Deactivate only skips
        /// that postfix.
        /// </summary>
        public static void ApplyPatches(Harmony harmony, ScreenManager manager)
        {
            new DeckSelectNavigator(manager);
            MethodInfo activate = AccessTools.Method(typeof(HUBDeckSelectController), "Activate");
            if (activate == null)
            {
                FileLogger.LogError(StringTable.KR());
                return;
            }
            harmony.Patch(activate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckSelectNavigator), nameof(Activate_Postfix))));
            MethodInfo deactivate = AccessTools.Method(typeof(HUBDeckSelectController), "Deactivate");
            if (deactivate != null)
                harmony.Patch(deactivate, postfix: new HarmonyMethod(AccessTools.Method(typeof(DeckSelectNavigator), nameof(Deactivate_Postfix))));
            FileLogger.Log(StringTable.Kr());
        }

        /// <summary>
        /// Harmony passes the patched controller as __instance. The controller reference is updated
        /// on every activation, but the _isActive flag ensures the navigator is pushed only once.
        /// </summary>
        private static void Activate_Postfix(HUBDeckSelectController __instance)
        {
            if (Instance == null) return;
            Instance._controller = __instance;
            if (!Instance._isActive)
            {
                Instance._isActive = true;
                Instance._manager.Push(Instance);
            }
        }

        /// <summary>
        /// Ignores deactivation of a controller other than the one being tracked, so a stale
        /// controller cannot remove the navigator.
        /// </summary>
        private static void Deactivate_Postfix(HUBDeckSelectController __instance)
        {
            if (Instance == null || Instance._controller != __instance || !Instance._isActive) return;
            Instance._isActive = false;
            Instance._manager.Remove(Instance);
            Instance._controller = null;
        }

        /// <summary>
        /// An FTUE target takes priority. Otherwise the screen name is spoken, and focus starts on
        /// the deck list at the current entry.
        /// </summary>
        public void Activate()
        {
            BuildControls();
            if (HandleFtueFocus(true)) return;
            _manager.Speech.Speak(Name, true);
            MoveFocus(NavGroup.DeckList, true, false);
        }

        /// <summary>
        /// BuildControls recreates the groups with their positions reset, so RestoreIndex reapplies
        /// the index recorded by Enter before the announcement.
        /// </summary>
        public void Focus()
        {
            BuildControls();
            if (HandleFtueFocus(true)) return;
            RestoreIndex();
            AnnounceFocus(true);
        }

        /// <summary>
        /// Records the index of the focused group for RestoreIndex. The deck list records -1,
        /// because its position lives in _entryIndex and survives rebuilds.
        /// </summary>
        public void Enter()
        {
            int index;
            switch (_focus)
            {
            case NavGroup.Top: index = _controlGroup?.Index ?? -1; break;
            case NavGroup.Toggles: index = _titleGroup?.Index ?? -1; break;
            case NavGroup.Actions: index = _actionGroup?.Index ?? -1; break;
            default: index = -1; break;
            }
            _savedIndex = index;
        }

        private void RestoreIndex()
        {
            if (_savedIndex < 0) return;
            GridNavigator group;
            switch (_focus)
            {
            case NavGroup.Top: group = _controlGroup; break;
            case NavGroup.Toggles: group = _titleGroup; break;
            case NavGroup.Actions: group = _actionGroup; break;
            default: group = null; break;
            }
            // The saved index is ignored if the rebuilt group became shorter, for example when a
            // button was hidden in the meantime.
            if (group != null && _savedIndex < group.Count)
                group.SelectItemAt(_savedIndex, false, true);
        }

        public void Exit()
        {
            BuildControls();
            AnnounceFocus(false);
        }

        /// <summary>
        /// Reports the focus group, entry index and entry count, or a fixed string once the
        /// controller is gone.
        /// </summary>
        public string GetDescription()
        {
            if (_controller == null) return StringTable.KS();
            return string.Format(StringTable.Ks(), _focus, _entryIndex, _entries.Count);
        }

        /// <summary>
        /// Uses Input.GetKeyDown, so a key acts only in the frame it goes down. A lost controller
        /// removes the navigator, and no keys are handled while the application is unfocused.
        /// </summary>
        public void Reset()
        {
            if (_controller == null) { _isActive = false; _manager.Remove(this); return; }
            if (!Application.isFocused) return;
            // While an FTUE element is active, all other handling is skipped, and only the
            // single-item FTUE navigator gets the input.
            if (HandleFtueFocus(false))
            {
                _ftueSpeech?.ResetPosition();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // With the back button visible, Escape leaves the deck manager; otherwise it tries
                // to dismiss a hub menu.
                if (_hasTitleActions && _controller != null)
                {
                    _controller.LeaveDeckManager();
                    return;
                }
                HubMenuAccessibility.TryDismissMenu();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                CycleFocus(shift ? -1 : 1);
                return;
            }
            // Up and Down chain the groups: Top has nothing above it, and Toggles leads down to
            // the deck list. Actions and the deck list handle their own keys.
            switch (_focus)
            {
            case NavGroup.Top: UpdateGroup(_controlGroup, null, NavGroup.Toggles); break;
            case NavGroup.Toggles: UpdateGroup(_titleGroup, NavGroup.Top, NavGroup.DeckList); break;
            case NavGroup.Actions: PumpActions(); break;
            case NavGroup.DeckList: PumpEntries(); break;
            }
        }

        /// <summary>
        /// Rebuilds every group from scratch by reading private fields of the top bar and the
        /// controller. Only active, enabled and interactable buttons are kept.
        /// </summary>
        private void BuildControls()
        {
            if (_controller == null) return;
            List<Selectable> controls = new List<Selectable>();
            HUBTopController_L top = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (top != null)
            {
                IEnumerable selectables = FieldValue<IEnumerable>(top, "_selectableMainButtons");
                if (selectables != null)
                    foreach (object raw in selectables)
                    {
                        Button button = raw == null ? null : FieldValue<Button>(raw, "button");
                        if (button != null && button.isActiveAndEnabled && button.IsInteractable()) controls.Add(button);
                    }
                Transform goToDeck = FieldValue<Transform>(top, "_goToChooseDeckButton");
                Button goToButton = goToDeck != null ? goToDeck.GetComponent<Button>() : null;
                if (goToButton != null && goToButton.isActiveAndEnabled && goToButton.IsInteractable()) controls.Add(goToButton);
            }
            // Sorts the controls into reading order using ScreenOrder, before the back button is
            // inserted.
            controls = controls.OrderBy(s => ScreenOrder(s.transform)).ToList();
            _backButton = FieldValue<Button>(_controller, StringTable.KT());
            _hasTitleActions = _backButton != null && _backButton.isActiveAndEnabled;
            // The back button is inserted after sorting, so it is always the first item no matter
            // where it sits on screen.
            if (_hasTitleActions) controls.Insert(0, _backButton);
            _controlGroup = new GridNavigator(_manager.Speech) { AllowTab = false, AllowVertical = false, AllowHorizontal = true };
            _controlGroup.SetItems(controls, ControlLabel);
            _controlGroup.AllowVertical = false;
            _controlGroup.AllowHorizontal = true;

            Component toggleRow = FieldValue<Component>(_controller, "_cardTypeToggles");
            List<Selectable> titleRow = toggleRow != null
                ? toggleRow.GetComponentsInChildren<Toggle>(false).Where(t => t.isActiveAndEnabled).Cast<Selectable>().OrderBy(s => ScreenOrder(s.transform)).ToList()
                : new List<Selectable>();
            // Toggles act as radio buttons and are also sorted into reading order, with inactive
            // ones left out.
            _titleGroup = new GridNavigator(_manager.Speech) { AllowTab = false, RadioToggleMode = true, GroupName = StringTable.KU() };
            _titleGroup.SetItems(titleRow, ToggleInfo);
            _titleGroup.AllowVertical = false;
            _titleGroup.AllowHorizontal = true;
            BuildActions();

            // The create-deck button is looked up first under the deck options' empty controller,
            // including inactive children. If that fails, it falls back to the first active button
            // in the deck list that is not part of a DeckSelectEntry.
            _emptyDeckButton = null;
            object deckOptions = ExecutePrivate<object>(_controller, StringTable.Ku());
            if (deckOptions != null)
            {
                GameObject emptyController = FieldValue<GameObject>(deckOptions, "HUBDeckSelectEmptyController");
                if (emptyController != null) _emptyDeckButton = emptyController.GetComponentInChildren<Button>(true);
            }
            if (_emptyDeckButton == null)
            {
                Component deckList = FieldValue<Component>(_controller, "_deckList");
                if (deckList != null) _emptyDeckButton = deckList.GetComponentsInChildren<Button>(false).FirstOrDefault(b => b.GetComponentInParent<DeckSelectEntry>() == null);
            }
            FileLogger.Log(StringTable.KW() + (_emptyDeckButton != null ? string.Format(StringTable.KX(), _emptyDeckButton.gameObject.name, _emptyDeckButton.isActiveAndEnabled) : "none"));
            CollectEntries();
        }

        /// <summary>
        /// Collects active buttons and toggles from the action panel, skipping anything inside a
        /// CardStubParts. The primary action button is appended if the scan missed it, then the
        /// whole list is sorted into reading order.
        /// </summary>
        private void BuildActions()
        {
            if (_controller == null) return;
            Component panel = ExecutePrivate<Component>(_controller, StringTable.Kx());
            List<Selectable> actions = new List<Selectable>();
            if (panel != null)
            {
                actions = panel.GetComponentsInChildren<Selectable>(false)
                    .Where(s => (s is Button || s is Toggle) && s.isActiveAndEnabled && s.GetComponentInParent<CardStubParts>() == null)
                    .ToList();
                Component holder = FieldValue<Component>(panel, StringTable.KY());
                Button button = holder != null ? FieldValue<Button>(holder, StringTable.Ky()) : null;
                _actionButton = button != null && button.isActiveAndEnabled ? button : null;
                if (_actionButton != null && !actions.Contains(_actionButton)) actions.Add(_actionButton);
                _secondaryActionButton = FieldValue<Button>(panel, StringTable.KZ());
            }
            actions = actions.OrderBy(s => ScreenOrder(s.transform)).ToList();
            _actionGroup = new GridNavigator(_manager.Speech) { AllowTab = false, GroupName = StringTable.Bx() };
            _actionGroup.SetItems(actions, DescribeAction);
            _actionGroup.UseVerticalNavigation();
            FileLogger.Log(string.Format(StringTable.Kz(), actions.Count, string.Join(StringTable.d(), actions.Select(s => s.gameObject.name))));
        }

        /// <summary>
        /// Reads the entries collection through the same parameterless method the create-button
        /// lookup uses, and keeps only DeckSelectEntry items.
        /// </summary>
        private void CollectEntries()
        {
            _entries.Clear();
            object list = ExecutePrivate<object>(_controller, StringTable.Ku());
            IEnumerable entries = list == null ? null : PropertyOrFieldValue<IEnumerable>(list, "entries");
            if (entries != null)
                foreach (object entry in entries)
                    if (entry is DeckSelectEntry dse) _entries.Add(dse);
            // Clamps the index after the list shrinks. An empty list gives -1, which selects the
            // create-deck button.
            if (_entryIndex >= _entries.Count) _entryIndex = _entries.Count - 1;
        }

        /// <summary>
        /// The deck list always reports targets, so it can serve as a guaranteed fallback for both
        /// CycleFocus and MoveFocus.
        /// </summary>
        private bool HasFocusTargets(NavGroup focus)
        {
            switch (focus)
            {
            case NavGroup.Top: return _controlGroup != null && _controlGroup.Count > 0;
            case NavGroup.Toggles: return _titleGroup != null && _titleGroup.Count > 0;
            case NavGroup.DeckList: return true;
            case NavGroup.Actions: return _actionGroup != null && _actionGroup.Count > 0;
            default: return false;
            }
        }

        /// <summary>
        /// Visits the other groups in order, wrapping around, and stops at the first that has
        /// targets. The deck list always qualifies, so the loop always moves.
        /// </summary>
        private void CycleFocus(int dir)
        {
            NavGroup[] order = { NavGroup.Top, NavGroup.Toggles, NavGroup.DeckList, NavGroup.Actions };
            int idx = Array.IndexOf(order, _focus);
            if (idx < 0) idx = 0;
            for (int step = 1; step <= order.Length; step++)
            {
                // Double modulo keeps the index non-negative. From Top (0) with dir -1: ((0 - 1) %
                // 4 + 4) % 4 = 3, which is Actions.
                NavGroup candidate = order[((idx + dir * step) % order.Length + order.Length) % order.Length];
                if (!HasFocusTargets(candidate)) continue;
                MoveFocus(candidate, true, true);
                return;
            }
        }

        private void MoveFocus(NavGroup focus, bool immediate, bool announce)
        {
            // The actions are rebuilt before focusing them, so the group matches the panel's
            // current buttons.
            if (focus == NavGroup.Actions) BuildActions();
            if (!HasFocusTargets(focus)) focus = NavGroup.DeckList;
            _focus = focus;
            switch (focus)
            {
            case NavGroup.Top: _controlGroup?.MoveHorizontal(immediate, announce); return;
            case NavGroup.Toggles: _titleGroup?.MoveHorizontal(immediate, announce); return;
            case NavGroup.Actions: _actionGroup?.MoveHorizontal(immediate, announce); return;
            case NavGroup.DeckList:
                // An index outside the entries resets to the first entry, or to -1 (the
                // create-deck button) when there are none.
                FocusEntry(_entryIndex < -1 || _entryIndex >= _entries.Count ? (_entries.Count > 0 ? 0 : -1) : _entryIndex, immediate, announce);
                return;
            }
        }

        /// <summary>
        /// Group announcements always interrupt; only the deck-list announcement follows the
        /// immediate flag.
        /// </summary>
        private void AnnounceFocus(bool immediate)
        {
            switch (_focus)
            {
            case NavGroup.Top: _controlGroup?.MoveVertical(true, true); return;
            case NavGroup.Toggles: _titleGroup?.MoveVertical(true, true); return;
            case NavGroup.Actions: _actionGroup?.MoveVertical(true, true); return;
            case NavGroup.DeckList: AnnounceCurrentItem(immediate); return;
            }
        }

        /// <summary>
        /// Left and Right move horizontally between cards. Up leaves for the toggles when no card
        /// lies above. Enter on -1 opens the deck builder, and Enter on an entry passes its stored
        /// deck to UnlockDeck.
        /// </summary>
        private void PumpEntries()
        {
            if (Input.GetKeyDown(KeyCode.RightArrow)) MoveDeckEntry(1, 0);
            else if (Input.GetKeyDown(KeyCode.LeftArrow)) MoveDeckEntry(-1, 0);
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (!MoveDeckEntry(0, 1)) MoveFocus(NavGroup.Toggles, true, true);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow)) MoveDeckEntry(0, -1);
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (_entryIndex < 0)
                    ExecutePrivate<object>(_controller, "OpenDeckBuilder");
                else if (_entryIndex < _entries.Count)
                    InvokeUnlockDeck(_entries[_entryIndex].storedDeck);
            }
        }

        /// <summary>Move between deck cards using their real scrolled layout positions.</summary>
        private bool MoveDeckEntry(int dx, int dy)
        {
            bool createVisible = _emptyDeckButton != null && _emptyDeckButton.isActiveAndEnabled;
            List<Vector2> points = new List<Vector2>();
            if (createVisible)
                points.Add(GridNavigator.GetCenter(_emptyDeckButton));
            foreach (DeckSelectEntry entry in _entries)
                points.Add(CenterOf(entry.transform));
            if (points.Count == 0) return false;

            int fromIndex = (createVisible ? 1 : 0) + _entryIndex;
            if (fromIndex < 0 || fromIndex >= points.Count) fromIndex = 0;
            int targetIndex = FindCardInDirection(points, fromIndex, dx, dy);
            if (targetIndex < 0) return false;
            FocusEntry(targetIndex - (createVisible ? 1 : 0), true, true);
            return true;
        }

        /// <summary>
        /// Looks up UnlockDeck by reflection on every call. Lookup failures and exceptions thrown
        /// by the invoked method are logged as warnings instead of being propagated.
        /// </summary>
        private void InvokeUnlockDeck(object deck)
        {
            try
            {
                MethodInfo m = typeof(HUBDeckSelectController).GetMethod("UnlockDeck", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null) m.Invoke(_controller, new[] { deck });
                else FileLogger.LogWarning(StringTable.kC());
            }
            catch (Exception e) { FileLogger.LogWarning(StringTable.kc() + e.Message); }
        }

        private void PumpActions()
        {
            _actionGroup?.ResetPosition();
        }

        /// <summary>
        /// Up and Down switch groups when a neighbour is given. Any other input is left to the
        /// group's ResetPosition.
        /// </summary>
        private void UpdateGroup(GridNavigator group, NavGroup? up, NavGroup? down)
        {
            if (group == null) return;
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (up.HasValue) MoveFocus(up.Value, true, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (down.HasValue) MoveFocus(down.Value, true, true);
                return;
            }
            group.ResetPosition();
        }

        /// <summary>
        /// For a RectTransform, uses the midpoint of the bottom-left and top-right world corners,
        /// which is the visual centre even when the pivot is offset.
        /// </summary>
        private static Vector2 CenterOf(Transform transform)
        {
            RectTransform rect = transform as RectTransform;
            if (rect != null)
            {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                return (corners[0] + corners[2]) * 0.5f;
            }
            Vector3 position = transform.position;
            return new Vector2(position.x, position.y);
        }

        /// <summary>
        /// Scores each other point by its distance along the direction plus 2.5 times its sideways
        /// offset, and ignores points 2 units or less ahead. Going right from (0,0): (10,0) scores
        /// 10, while (5,8) scores 5 + 8 × 2.5 = 25, so (10,0) wins.
        /// </summary>
        private static int FindCardInDirection(IReadOnlyList<Vector2> points, int from, float dx, float dy)
        {
            Vector2 origin = points[from];
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                if (i == from) continue;
                float offsetX = points[i].x - origin.x;
                float offsetY = points[i].y - origin.y;
                float along = offsetX * dx + offsetY * dy;
                if (along <= 2f) continue;
                float across = Mathf.Abs(offsetX * dy - offsetY * dx);
                float score = along + across * 2.5f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Stores the index even when it is out of range. The game's own click report runs only for
        /// a real entry, so its selection follows the spoken one. Immediate controls whether
        /// anything is spoken; announce is passed on as the interrupt flag.
        /// </summary>
        private void FocusEntry(int index, bool immediate, bool announce)
        {
            _entryIndex = index;
            if (index >= 0 && index < _entries.Count)
            {
                try { _entries[index].ReportDeckOptionClicked(); }
                catch (Exception e) { FileLogger.LogWarning(StringTable.kD() + e.Message); }
            }
            if (immediate) AnnounceCurrentItem(announce);
        }

        private void AnnounceCurrentItem(bool immediate)
        {
            // Index -1 speaks the create-deck label, using the fallback string if localization
            // fails.
            if (_entryIndex < 0)
            {
                _manager.Speech.Speak(GetLabel(StringTable.kd(), StringTable.kE()), immediate);
                return;
            }
            if (_entryIndex >= _entries.Count) return;
            DeckSelectEntry entry = _entries[_entryIndex];
            SharedSDKUtils.DeckInfo info = entry.storedDeck;
            string name = entry.DeckName;
            bool usable = false;
            // Validity is checked against the current game mode. If the check throws, the deck is
            // reported as not usable.
            try { usable = info.IsValid(HUBGameModeController.gameMode, (SharedLogicUtils.source.Logging.ILogger)null); } catch { }
            string validity = usable ? StringTable.kF() : StringTable.ke();
            // For every mode where this deck is the ACTIVE (default) one, say which.
            var activeIn = new List<string>();
            bool anyActive = false;
            try
            {
                foreach (MatchLogic.GameMode gm in HUBGameModeController.GetOrderedGameModes())
                {
                    if (!HUBDeckSelectController.IsActiveDeckForMode(gm, info)) continue;
                    anyActive = true;
                    string m = GetLabel(HUBGameModeController.GetGameModeLocString(gm), StringTable.R());
                    if (!string.IsNullOrWhiteSpace(m)) activeIn.Add(m.Trim());
                }
            }
            catch { }
            // Appends the names of the modes where this deck is active. If it is active somewhere
            // but no name resolved, a generic suffix is used instead.
            if (activeIn.Count > 0) validity += StringTable.kf() + JoinModeNames(activeIn);
            else if (anyActive) validity += StringTable.kG();
            // The position is one-based. For example, entry 0 of 5 is passed as 1 and 5.
            _manager.Speech.Speak(SpeechFormatter.FormatWithDescription(name + StringTable.d() + validity, null, _entryIndex + 1, _entries.Count), immediate);
        }

        /// <summary>
        /// Joins all names but the last with one separator and puts a different joiner before the
        /// last. For example, A, B, C gives A, separator, B, joiner, C. An empty list gives a fixed
        /// fallback string.
        /// </summary>
        private static string JoinModeNames(List<string> names)
        {
            if (names.Count <= 1) return names.Count == 1 ? names[0] : StringTable.R();
            if (names.Count == 2) return names[0] + StringTable.kg() + names[1];
            return string.Join(StringTable.d(), names.Take(names.Count - 1)) + StringTable.kg() + names[names.Count - 1];
        }

        /// <summary>
        /// Returns true while an active FTUE element exists, which tells the callers to skip normal
        /// navigation. The start of an FTUE is logged once per run.
        /// </summary>
        private bool HandleFtueFocus(bool announce)
        {
            if (FtueState.FtueIsRunning && !_ftueActive)
            {
                _ftueActive = true;
                FileLogger.Log(StringTable.kH() + (FtueState.FocusedElement != null ? FtueState.FocusedElement.gameObject.name : StringTable.K()));
            }
            if (!FtueState.FtueIsRunning) _ftueActive = false;
            Selectable target = FtueState.FtueIsRunning ? FtueState.FocusedElement : null;
            if (target == null || !target.isActiveAndEnabled)
            {
                _lastFtueTarget = null;
                return false;
            }
            if (target != _lastFtueTarget)
            {
                _lastFtueTarget = target;
                // A toggle target is set up in radio mode so that its state is spoken.
                _ftueSpeech.RadioToggleMode = target is Toggle;
                _ftueSpeech.SetItems(new List<Selectable> { target }, null);
                _ftueSpeech.MoveHorizontal(true, announce);
                FileLogger.Log(StringTable.kh() + target.gameObject.name + StringTable.dr());
            }
            return true;
        }

        private string ControlLabel(Selectable target)
        {
            // The back button gets a fixed label; every other control goes through the shared
            // label resolver.
            return target == _backButton ? StringTable.kI() : SelectableLabelResolver.GetNavGroupLabel(target);
        }

        /// <summary>
        /// Uses the first active text child as the name, falling back to the object name, and
        /// appends an on or off state string.
        /// </summary>
        private static string ToggleInfo(Selectable selectable)
        {
            TMP_Text label = selectable.GetComponentInChildren<TMP_Text>(false);
            string name = label != null && !string.IsNullOrWhiteSpace(label.text) ? label.text : selectable.gameObject.name;
            Toggle toggle = selectable as Toggle;
            string state = toggle != null && toggle.isOn ? StringTable.Km() : StringTable.ki();
            return name + StringTable.d() + state;
        }

        /// <summary>
        /// A blank lookup result, one containing "!!", or a thrown exception all fall back to the
        /// given string.
        /// </summary>
        private static string GetLabel(string name, string fallback)
        {
            try
            {
                string v = LocalizationManager.Instance?.GetString(name);
                if (!string.IsNullOrWhiteSpace(v) && !v.Contains("!!")) return v;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared in base
        /// classes. The result is null when the field is absent or holds another type.
        /// </summary>
        private static T FieldValue<T>(object target, string name) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target) as T;
            }
            return null;
        }

        /// <summary>
        /// At each level of the type hierarchy, a property is preferred over a field of the same
        /// name.
        /// </summary>
        private static T PropertyOrFieldValue<T>(object target, string name) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null) return property.GetValue(target) as T;
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(target) as T;
            }
            return null;
        }

        /// <summary>
        /// Only parameterless methods are matched, and the result is cast with as, so a void method
        /// or a different return type yields null.
        /// </summary>
        private static T ExecutePrivate<T>(object target, string name) where T : class
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null) return method.Invoke(target, null) as T;
            }
            return null;
        }

        /// <summary>
        /// Weights y so heavily that rows sort top to bottom (higher y first), then left to right.
        /// For example, (100,50) gives -499900, which sorts before (200,50) at -499800.
        /// </summary>
        private static float ScreenOrder(Transform transform)
        {
            Vector3 position = transform.position;
            return -position.y * 10000f + position.x;
        }
    }
}
