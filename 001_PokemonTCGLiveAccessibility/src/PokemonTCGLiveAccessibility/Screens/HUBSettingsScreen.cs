/*
 * Gives keyboard and speech access to the hub settings overlay. A Harmony postfix on the overflow
 * menu's settings click finds the settings overlay that is open and hands this handler to the
 * router. From then on the router calls OnEnter, Tick and the other handler methods. Rebuild reads
 * the game's controllers through reflection and turns their controls into KeyboardNavigator groups
 * in screen order: the back button, then the tab row, then content sections. It also gives each
 * control a spoken label. Tick handles Escape, Tab, arrow moves between groups, slider and toggle
 * changes, and a resolution preview that is applied only on Enter. It rebuilds whenever the live
 * tab, panel or controller changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using TPCI.Localization;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens {
    internal sealed class HUBSettingsScreen : IScreenHandler {
        /// <summary>
        /// Set by the constructor. The static postfix reaches the handler only through this field,
        /// so Install must run first or the postfix does nothing.
        /// </summary>
        private static HUBSettingsScreen _instance;
        private readonly ScreenRouter _router;
        /// <summary>
        /// Navigators in focus order, cleared and refilled on every rebuild. _activeGroup indexes
        /// into this list and is -1 when nothing can be focused.
        /// </summary>
        private readonly List<KeyboardNavigator> _groups = new List<KeyboardNavigator>();
        /// <summary>
        /// _tabs maps a tab's toggle to its page tab so LabelFor can name it. _typedTabs maps a
        /// settings type to its tab so PanelName can name a content section.
        /// </summary>
        private readonly Dictionary<Toggle, PageDragTab> _tabs = new Dictionary<Toggle, PageDragTab>();
        private readonly Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab> _typedTabs =
            new Dictionary<HUBTabbedSettingsController.SettingsType, PageDragTab>();
        private OverlayManager _overlayManager;
        private OverlayScreenGroup _group;
        /// <summary>
        /// Stops the postfix from activating the handler twice and makes Close run its work only
        /// once.
        /// </summary>
        private bool _active;
        private int _activeGroup = -1;
        /// <summary>
        /// Position of the tab row in _groups, or -1. RebuildCore focuses it when no content
        /// section was built.
        /// </summary>
        private int _tabGroupIndex = -1;
        private HUBTabbedSettingsController _tabbedController;
        private HUBTabbedSettingsController.SettingsType _settingsType =
            HUBTabbedSettingsController.SettingsType.Unknown;
        private GameObject _activePanel;
        private HUBOverflowSettingsController _generalController;
        private MonoBehaviour _accessibilityController;
        private Button _back, _migrate;
        private Slider _music, _sfx;
        private TMP_Dropdown _res;
        private Toggle _windowed, _hover, _reduced;
        private Toggle _boardAnims, _frontEndVfx, _battleVfx;
        private Selector _foilSelector;
        private Button _foilLeft, _foilRight, _foilFocus;
        private LocText _boardDescription, _boardValueLabel;
        private LocText _foilDescription, _foilValueLabel;
        private LocText _frontEndDescription, _frontEndValueLabel;
        private LocText _battleDescription, _battleValueLabel;
        /// <summary>
        /// _resCommitted is the dropdown value actually applied, and _resPreview is the value shown
        /// while arrowing. They differ only while the dropdown is focused and Enter has not been
        /// pressed.
        /// </summary>
        private int _resCommitted, _resPreview;
        /// <summary>
        /// Selection seen on the previous Tick, used to notice focus entering or leaving the
        /// resolution dropdown.
        /// </summary>
        private Selectable _lastSel;
        /// <summary>
        /// True when a settings controller was found but no content section could be built while
        /// the show animation was still running. Tick then retries the rebuild on each frame until
        /// content appears or the overlay settles.
        /// </summary>
        private bool _pendingContent;

        public string Name => Loc("overflow_settings");

        public HUBSettingsScreen(ScreenRouter router) {
            _router = router;
            _instance = this;
        }

        /// <summary>
        /// Creates the single instance, which the constructor stores, then patches the settings
        /// click. If that method cannot be resolved it logs and returns, and this screen never
        /// activates.
        /// </summary>
        public static void Install(Harmony harmony, ScreenRouter router) {
            new HUBSettingsScreen(router);
            var target = AccessTools.Method(typeof(HUBOverflowMenuController), "OnClickSettings");
            if (target == null) {
                Log.Error("HUBSettingsScreen: could not resolve HUBOverflowMenuController.OnClickSettings");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(HUBSettingsScreen), nameof(OnClickSettings_Postfix))));
            Log.Info("HUBSettingsScreen installed");
        }

        /// <summary>
        /// Runs after the game's settings click. Takes the overlay manager from the argument, else
        /// from the controller's field, and picks whichever settings group is open. When already
        /// active it rebuilds in place instead of activating again. Exceptions are logged and
        /// swallowed so the game's own handler is not disturbed.
        /// </summary>
        private static void OnClickSettings_Postfix(
            HUBOverflowMenuController __instance, OverlayManager overlayManager) {
            try {
                if (_instance == null || __instance == null) return;
                var manager = overlayManager ??
                    ReadField<OverlayManager>(__instance, "overlayManager");
                var oldGroup = ReadField<OverlayScreenGroup>(__instance, "_oldSettingsController");
                var newGroup = ReadField<OverlayScreenGroup>(__instance, "_newSettingsController");
                var group = ResolveOpenGroup(manager, oldGroup, newGroup);
                if (group == null) {
                    Log.Warn("HUBSettingsScreen: no live settings overlay was found");
                    return;
                }

                _instance._overlayManager = manager;
                _instance._group = group;
                if (!_instance._active) {
                    _instance._active = true;
                    _instance._router.Activate(_instance);
                } else {
                    _instance.Rebuild(announce: true);
                }
            } catch (Exception e) {
                Log.Error("HUBSettingsScreen.OnClickSettings_Postfix threw: " + e.Message);
            }
        }

        /// <summary>
        /// Checks in order: the overlay manager's open state (old group before new), then which
        /// group is active in the hierarchy, then any non-null group with the new one preferred.
        /// Exceptions from the manager fall through to the hierarchy checks. The result is null
        /// only when both groups are null.
        /// </summary>
        private static OverlayScreenGroup ResolveOpenGroup(
            OverlayManager manager,
            OverlayScreenGroup oldGroup,
            OverlayScreenGroup newGroup) {
            if (manager != null) {
                try {
                    if (oldGroup != null && manager.IsOverlayOpen(oldGroup)) return oldGroup;
                    if (newGroup != null && manager.IsOverlayOpen(newGroup)) return newGroup;
                } catch {
                }
            }

            if (oldGroup != null && oldGroup.gameObject.activeInHierarchy) return oldGroup;
            if (newGroup != null && newGroup.gameObject.activeInHierarchy) return newGroup;
            return newGroup ?? oldGroup;
        }

        public void OnEnter() => Rebuild(announce: true);

        /// <summary>
        /// Rebuilds only while the overlay is open. Otherwise the next Tick finds it gone and
        /// closes.
        /// </summary>
        public void OnResume() {
            if (IsStillOpen()) Rebuild(announce: true);
        }

        public void OnExit() {
        }

        public void RespeakAll() => Rebuild(announce: true);

        /// <summary>
        /// Changes whenever the settings type, the panel instance, the active group or the item
        /// index within it changes. For example "Settings|Game|&lt;panel id&gt;|2|0" is the first
        /// item of group 2. The panel id is 0 when no panel was found.
        /// </summary>
        public string StateSignature() {
            if (!IsStillOpen()) return "Settings|dead";
            int group = _groups.Count > 0 && _activeGroup >= 0 ? _groups[_activeGroup].Index : -1;
            int panel = _activePanel != null ? _activePanel.GetInstanceID() : 0;
            return $"Settings|{_settingsType}|{panel}|{_activeGroup}|{group}";
        }

        /// <summary>
        /// Checks run in a fixed priority: overlay gone, app unfocused, Escape, pending content,
        /// live hierarchy change. Only after these are keys handled for the active group. Each step
        /// that acts returns at once, so one key press is handled by only one step per frame.
        /// </summary>
        public void Tick() {
            if (!IsStillOpen()) {
                Close();
                return;
            }
            if (!Application.isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape)) {
                Close();
                return;
            }
            if (_pendingContent) {
                Rebuild(announce: true);
                return;
            }
            if (LiveHierarchyChanged()) {
                Rebuild(announce: true);
                return;
            }
            if (_groups.Count == 0 || _activeGroup < 0 || _activeGroup >= _groups.Count) return;

            var g = _groups[_activeGroup];
            var selected = g.Current;
            // Leaving the dropdown throws away an unconfirmed preview. Entering it records the
            // current value as both committed and preview, so arrows start from the applied
            // resolution.
            if (ReferenceEquals(_lastSel, _res) && !ReferenceEquals(selected, _res))
                RestoreResolutionPreview();
            if (ReferenceEquals(selected, _res) && !ReferenceEquals(_lastSel, _res) && _res != null)
                _resCommitted = _resPreview = _res.value;
            _lastSel = selected;

            bool right = Input.GetKeyDown(KeyCode.RightArrow);
            bool left = Input.GetKeyDown(KeyCode.LeftArrow);
            if (right || left) {
                if (selected is Slider slider && slider.interactable) {
                    // Steps by a tenth of the range and clamps. For example, with a range of 0 to
                    // 1 the step is 0.1, so pressing right at 0.95 gives 1. An empty or inverted
                    // range falls back to a step of 0.1. RefocusCurrent re-speaks the new value.
                    float step = (slider.maxValue - slider.minValue) * 0.1f;
                    if (step <= 0f) step = 0.1f;
                    float next = Mathf.Clamp(slider.value + (right ? step : -step),
                        slider.minValue, slider.maxValue);
                    slider.value = next;
                    g.RefocusCurrent(true, true);
                    return;
                }
                if (ReferenceEquals(selected, _res) && _res != null && _res.options != null &&
                    _res.options.Count > 0) {
                    // Wraps in both directions with a double modulo. With 5 options, pressing left
                    // from 0 gives ((0-1)%5+5)%5 = 4, and pressing right from 4 gives 0.
                    // SetValueWithoutNotify only changes what is shown, so no resolution change is
                    // applied yet.
                    _resPreview = ((_resPreview + (right ? 1 : -1)) % _res.options.Count + _res.options.Count) % _res.options.Count;
                    _res.SetValueWithoutNotify(_resPreview);
                    _res.RefreshShownValue();
                    _router.Speech.Say(LabelFor(_res), interrupt: true);
                    return;
                }
                // Right always turns the toggle on and left always turns it off, instead of
                // flipping it. Nothing is re-spoken when the toggle is already in that state.
                if (IsSettingToggle(selected) && selected is Toggle arrowedToggle) {
                    if (arrowedToggle.isOn != right) {
                        arrowedToggle.isOn = right;
                        g.RefocusCurrent(true, true);
                    }
                    return;
                }
            }

            bool accept = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool space = Input.GetKeyDown(KeyCode.Space);
            // Applies the preview. The preview is already the dropdown's value, and TMP_Dropdown
            // ignores assignment of its current value. So the committed value is put back silently
            // first, and assigning the preview then raises onValueChanged.
            if (accept && ReferenceEquals(selected, _res) && _res != null) {
                if (_resPreview != _resCommitted) {
                    _res.SetValueWithoutNotify(_resCommitted);
                    _res.value = _resPreview;
                    _resCommitted = _resPreview;
                }
                return;
            }
            if ((accept || space) && ReferenceEquals(selected, _foilFocus)) return;
            // Enter flips only the six setting toggles. Tab toggles fall through to the
            // navigator's radio handling.
            if (accept && IsSettingToggle(selected) && selected is Toggle toggle) {
                toggle.isOn = !toggle.isOn;
                g.RefocusCurrent(true, true);
                return;
            }

            // Tab moves to the next group and Shift+Tab to the previous one, wrapping around. With
            // 4 groups, Shift+Tab from group 0 reaches group 3. The key is consumed even when
            // there is only one group.
            if (Input.GetKeyDown(KeyCode.Tab)) {
                if (_groups.Count > 1) {
                    bool backward = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    _activeGroup = ((_activeGroup + (backward ? -1 : 1)) % _groups.Count + _groups.Count) % _groups.Count;
                    _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: true);
                }
                return;
            }
            // Up on a group's top row moves to the previous group's last row, and Down on the
            // bottom row moves to the next group's first row. The column carries over, so moving
            // between the tab row and content keeps a similar horizontal position.
            if (Input.GetKeyDown(KeyCode.UpArrow) && _activeGroup > 0 && g.IsAtTopRow) {
                int column = g.CurrentColumn;
                _activeGroup--;
                _groups[_activeGroup].FocusLastRow(column, true, true);
                return;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow) && _activeGroup < _groups.Count - 1 && g.IsAtBottomRow) {
                int column = g.CurrentColumn;
                _activeGroup++;
                _groups[_activeGroup].FocusFirstRow(column, true, true);
                return;
            }

            // All other keys go to the navigator. Activating a tab or button there may swap the
            // shown panel, so the hierarchy is checked again afterwards.
            g.Tick();
            if (LiveHierarchyChanged()) Rebuild(announce: true);
        }

        /// <summary>
        /// If the rebuild throws, _pendingContent is cleared so Tick does not retry the failing
        /// rebuild on every frame.
        /// </summary>
        private void Rebuild(bool announce) {
            try { RebuildCore(announce); }
            catch (Exception e) {
                _pendingContent = false;
                Log.Error("HUBSettingsScreen.Rebuild threw: " + e.Message);
            }
        }

        /// <summary>
        /// The old dropdown preview is restored before _res is rediscovered, so its unconfirmed
        /// value is not lost. Canvas and layout are forced up to date so the world positions used
        /// by ReadingOrder and SectionKey are current.
        /// </summary>
        private void RebuildCore(bool announce) {
            if (_group == null) return;
            RestoreResolutionPreview();

            if (_group.transform is RectTransform rt) {
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
            ClearDiscoveredState();
            var buttons = _group.GetComponentsInChildren<Button>(false)
                .Where(b => b != null && b.isActiveAndEnabled)
                .ToList();
            // The back button is the first active button whose object name contains "Back",
            // ignoring case. It becomes group 0 on its own.
            _back = buttons.FirstOrDefault(
                b => b.gameObject.name.IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0);
            if (_back != null) AddGroup(new List<Selectable> { _back });

            _tabbedController = FindLiveTabbedController();
            if (_tabbedController != null) {
                var tabs = DiscoverTabs(_tabbedController);
                if (tabs.Count > 0) {
                    // The index is recorded before AddGroup, so it equals the tab row's position
                    // in _groups. The selected tab is focused silently so later focus moves start
                    // from it.
                    _tabGroupIndex = _groups.Count;
                    var tabGroup = AddGroup(tabs.Cast<Selectable>().ToList(), horizontal: true,
                        radioMode: true);
                    int selectedTab = tabs.FindIndex(t => t.isOn);
                    if (selectedTab >= 0) tabGroup.FocusIndex(selectedTab, announce: false,
                        interrupt: false);
                }
                _activePanel = FindActiveTabbedPanel(_tabbedController, out _settingsType);
            }

            // Every group added from here on is a content section. The count below is measured
            // from this point.
            int contentStart = _groups.Count;
            if (_tabbedController != null) {
                if (_activePanel != null) {
                    if (_settingsType == HUBTabbedSettingsController.SettingsType.Game) {
                        _generalController = FindLiveGeneralController(_activePanel);
                        if (_generalController != null)
                            BuildGeneralSections(_generalController, _activePanel);
                    } else if (_settingsType ==
                               HUBTabbedSettingsController.SettingsType.Accessibility) {
                        _accessibilityController = FindLiveAccessibilityController(_activePanel);
                        if (_accessibilityController != null)
                            BuildAccessibilitySection(_accessibilityController);
                    }
                }
            } else {
                // Compatibility fallback for older builds that exposed the general controller
                // directly on child panels rather than inside the tabbed panel dictionary.
                _generalController = FindLiveGeneralController(_group.gameObject);
                if (_generalController != null)
                    BuildGeneralSections(_generalController, FindLegacyPanelRoot(_generalController));
            }

            int contentSectionCount = _groups.Count - contentStart;
            // Content counts as pending only when a controller was found, no section was built,
            // and the show animation has not settled. Once the overlay settles, an empty result is
            // accepted.
            bool changedSettingsType = _tabbedController != null ||
                                       _generalController != null;
            _pendingContent = changedSettingsType && contentSectionCount == 0 && !ShowSettled();
            if (_pendingContent) return;

            // Focus goes to the first content section, else to the tab row, else to the first
            // group (normally Back), else to none.
            if (contentSectionCount > 0) _activeGroup = contentStart;
            else if (_tabGroupIndex >= 0) _activeGroup = _tabGroupIndex;
            else _activeGroup = _groups.Count > 0 ? 0 : -1;
            // Without announce, the groups are rebuilt but nothing is spoken and the title is not
            // set.
            if (!announce || _activeGroup < 0) return;
            _router.SetCurrentTitle(this, Name);
            _router.Speech.Say(Name, interrupt: true);
            _groups[_activeGroup].FocusFirst(announce: true, interruptPrior: false);
            Log.Info($"Settings: {_groups.Count} sections - " + string.Join(" | ",
                _groups.Select(g => $"{g.GroupName ?? Loc("global_back")}({g.Count})")));
        }

        private void ClearDiscoveredState() {
            _groups.Clear();
            _tabs.Clear();
            _typedTabs.Clear();
            _activeGroup = _tabGroupIndex = -1;
            _tabbedController = null;
            _settingsType = HUBTabbedSettingsController.SettingsType.Unknown;
            _activePanel = null;
            _generalController = null;
            _accessibilityController = null;
            _back = _migrate = null;
            _music = _sfx = null;
            _res = null;
            _windowed = _hover = _reduced = null;
            _boardAnims = _frontEndVfx = _battleVfx = null;
            _foilSelector = null;
            _foilLeft = _foilRight = _foilFocus = null;
            _boardDescription = _boardValueLabel = null;
            _foilDescription = _foilValueLabel = null;
            _frontEndDescription = _frontEndValueLabel = null;
            _battleDescription = _battleValueLabel = null;
            _lastSel = null;
        }

        /// <summary>
        /// Considers only active children and returns the first enabled tabbed controller, or null.
        /// </summary>
        private HUBTabbedSettingsController FindLiveTabbedController() {
            if (_group == null) return null;
            return _group.GetComponentsInChildren<HUBTabbedSettingsController>(false)
                .FirstOrDefault(c => c != null && c.isActiveAndEnabled);
        }

        private static HUBOverflowSettingsController FindLiveGeneralController(GameObject root) {
            return root.GetComponentsInChildren<HUBOverflowSettingsController>(false)
                .FirstOrDefault(c => c != null && c.isActiveAndEnabled);
        }

        /// <summary>
        /// A battle accessibility controller is preferred. The hub accessibility controller is used
        /// only when no battle one is live.
        /// </summary>
        private static MonoBehaviour FindLiveAccessibilityController(GameObject root) {
            var battle = root.GetComponentsInChildren<BattleAccessibilitySettingsController>(false)
                .FirstOrDefault(c => c != null && c.isActiveAndEnabled);
            if (battle != null) return battle;
            return root.GetComponentsInChildren<HUBOverflowAccessibilitySettingsController>(false)
                .FirstOrDefault(c => c != null && c.isActiveAndEnabled);
        }

        /// <summary>
        /// Reads the controller's type-to-tab map through reflection and skips tabs whose object or
        /// toggle is not live. It fills _tabs and _typedTabs along the way. Tabs are sorted by
        /// ReadingOrder so they are read top to bottom, then left to right.
        /// </summary>
        private List<Toggle> DiscoverTabs(HUBTabbedSettingsController controller) {
            var tabs = new List<Toggle>();
            var options = ReadMap<PageDragTab>(controller, "_options");
            if (options == null) return tabs;
            foreach (var kv in options) {
                var type = kv.Key;
                var tab = kv.Value;
                if (tab == null || !tab.gameObject.activeInHierarchy) continue;
                var toggle = tab.toggle;
                if (toggle == null || !toggle.isActiveAndEnabled) continue;
                _tabs[toggle] = tab;
                _typedTabs[type] = tab;
                tabs.Add(toggle);
            }
            tabs.Sort((a, b) => ReadingOrder(a.transform).CompareTo(ReadingOrder(b.transform)));
            return tabs;
        }

        /// <summary>
        /// Returns the panel for the controller's current type when it is active. Otherwise it
        /// returns the first active panel and rewrites type to match. If the panel map cannot be
        /// read, it returns null and keeps the type that was read.
        /// </summary>
        private static GameObject FindActiveTabbedPanel(
            HUBTabbedSettingsController controller,
            out HUBTabbedSettingsController.SettingsType type) {
            type = ReadValueField(controller, "_currentSettingsType",
                HUBTabbedSettingsController.SettingsType.Unknown);
            var panels = ReadMap<GameObject>(controller, "_panels");
            if (panels == null) return null;
            foreach (var kv in panels)
                if (kv.Key == type && kv.Value != null && kv.Value.activeInHierarchy)
                    return kv.Value;
            foreach (var kv in panels)
                if (kv.Value != null && kv.Value.activeInHierarchy) {
                    type = kv.Key;
                    return kv.Value;
                }
            return null;
        }

        /// <summary>
        /// Reads the field as an object and casts it to a sequence of key/value pairs, which a
        /// Dictionary satisfies. The result is null when the field is missing or has another shape.
        /// </summary>
        private static IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, TValue>> ReadMap<TValue>(
            object instance, string name) =>
            ReadField<object>(instance, name) as
                IEnumerable<KeyValuePair<HUBTabbedSettingsController.SettingsType, TValue>>;

        /// <summary>
        /// Only these six toggles count. Tab toggles are deliberately absent so arrows and Enter on
        /// the tab row reach the navigator.
        /// </summary>
        private bool IsSettingToggle(Selectable s) {
            return s != null && (ReferenceEquals(s, _boardAnims) || ReferenceEquals(s, _frontEndVfx) ||
                                 ReferenceEquals(s, _battleVfx) || ReferenceEquals(s, _hover) ||
                                 ReferenceEquals(s, _reduced) || ReferenceEquals(s, _windowed));
        }

        /// <summary>
        /// Compares a fresh lookup of controller, panel and type with the stored ones. Any
        /// difference triggers a rebuild. A failed lookup is logged and treated as no change, so
        /// errors do not cause a rebuild on every frame.
        /// </summary>
        private bool LiveHierarchyChanged() {
            if (_group == null) return false;
            try {
                var tabbed = FindLiveTabbedController();
                if (!ReferenceEquals(tabbed, _tabbedController)) return true;
                if (tabbed != null) {
                    var panel = FindActiveTabbedPanel(tabbed, out var type);
                    return !ReferenceEquals(panel, _activePanel) || type != _settingsType;
                }
                return !ReferenceEquals(FindLiveGeneralController(_group.gameObject), _generalController);
            } catch (Exception e) {
                Log.Error("HUBSettingsScreen: live-state check failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches every switcher, inactive ones included, for an active _origSettings object that
        /// is the controller or contains it. If none matches, the whole overlay group is used as
        /// the root, or the controller itself when there is no group.
        /// </summary>
        private GameObject FindLegacyPanelRoot(HUBOverflowSettingsController controller) {
            if (_group != null) {
                foreach (var sw in _group.GetComponentsInChildren<HUBOverflowSettingsSwitcher>(true)) {
                    var current = ReadField<GameObject>(sw, "_origSettings");
                    if (current == null || !current.activeInHierarchy) continue;
                    if (ReferenceEquals(controller.transform, current.transform) ||
                        controller.transform.IsChildOf(current.transform)) return current;
                }
            }
            return _group != null ? _group.gameObject : controller.gameObject;
        }

        /// <summary>
        /// Each section is collected as a name plus its live controls, then all are sorted by their
        /// topmost control, so spoken order follows the screen whatever order they were read in.
        /// </summary>
        private void BuildGeneralSections(
            HUBOverflowSettingsController controller, GameObject panelRoot) {
            var generalSections = new List<(string Name, List<Selectable> Items)>();

            // Visual screen order is Account, Sound, Video Options, Battle Options, Language.
            _migrate = ReadField<Button>(controller, "_migrateButton");
            var migrateGroup = ReadField<GameObject>(controller, "_migrateGroup");
            // The account section appears only when the button is live and its enclosing group, if
            // there is one, is active. Its name comes from the first visible LocText in that
            // group, else from the localization key.
            if (Active(_migrate) && (migrateGroup == null || migrateGroup.activeInHierarchy)) {
                string migrateName = TextOf(migrateGroup != null
                    ? migrateGroup.GetComponentInChildren<LocText>(false)
                    : null);
                if (string.IsNullOrWhiteSpace(migrateName)) migrateName = Loc("startup_tcgomigrate_title");
                generalSections.Add((migrateName, new List<Selectable> { _migrate }));
            }

            _music = ReadField<Slider>(controller, "_musicSlider");
            _sfx = ReadField<Slider>(controller, "_sfxSlider");
            var sound = LiveItems(_music, _sfx);
            if (sound.Count > 0) generalSections.Add((Loc("settings_sound"), sound));

            _res = ReadField<TMP_Dropdown>(controller, "_resolutionsSelector");
            _windowed = ReadField<Toggle>(controller, "_fullScreenToggle");
            var video = LiveItems(_res, _windowed);
            if (video.Count > 0) generalSections.Add((Loc("overflow_video_options"), video));

            _hover = ReadField<Toggle>(controller, "_cardHoverEnabledToggle");
            _reduced = ReadField<Toggle>(controller, "_useReducedBoardFXToggle");
            var battle = LiveItems(_hover, _reduced);
            if (battle.Count > 0) generalSections.Add((Loc("settings_battle_options"), battle));

            // Each language button uses the _myButton field, else its first child Button including
            // inactive ones. Only live buttons are kept, ordered by screen position.
            var language = panelRoot.GetComponentsInChildren<LanguageSelectionButton>(false)
                .Select(lb => (Selectable)(ReadField<Button>(lb, "_myButton") ?? lb.GetComponentInChildren<Button>(true)))
                .Where(s => s != null && s.isActiveAndEnabled)
                .Select(s => s)
                .OrderBy(s => ReadingOrder(s.transform))
                .ToList();
            if (language.Count > 0) generalSections.Add((Loc("settings_language"), language));
            // SectionKey is the smallest ReadingOrder among a section's items, so sections sort by
            // their highest control.
            generalSections.Sort((a, b) => SectionKey(a.Items).CompareTo(SectionKey(b.Items)));
            foreach (var section in generalSections)
                AddGroup(section.Items, groupName: section.Name);
        }

        /// <summary>
        /// The foil selector has no single selectable control, so its right arrow button, or else
        /// the left one, stands in as the focus target. All the controls found form one group named
        /// after the accessibility tab.
        /// </summary>
        private void BuildAccessibilitySection(MonoBehaviour controller) {
            _boardAnims = ReadField<Toggle>(controller, "_gameBoardAnimsVFXToggle");
            _boardDescription = ReadField<LocText>(controller, "_gameBoardAnimsDescription");
            _boardValueLabel = ReadField<LocText>(controller, "_gameBoardAnimsVFXLabel");
            _foilSelector = ReadField<Selector>(controller, "_cardFoilAnimsSelector");
            _foilDescription = ReadField<LocText>(controller, "_cardFoilAnimsDescription");
            if (_foilSelector != null) {
                _foilLeft = ReadField<Button>(_foilSelector, "leftButton");
                _foilRight = ReadField<Button>(_foilSelector, "rightButton");
                _foilValueLabel = ReadField<LocText>(_foilSelector, "locText");
                _foilFocus = Active(_foilRight) ? _foilRight : (Active(_foilLeft) ? _foilLeft : null);
            }
            _frontEndVfx = ReadField<Toggle>(controller, "_useAmbientFrontEndVFXToggle");
            _frontEndDescription = ReadField<LocText>(controller, "_useAmbientFrontEndVFXDescription");
            _frontEndValueLabel = ReadField<LocText>(controller, "_useAmbientFrontEndVFXLabel");
            _battleVfx = ReadField<Toggle>(controller, "_useCardBattleVFXToggle");
            _battleDescription = ReadField<LocText>(controller, "_useCardBattleVFXDescription");
            _battleValueLabel = ReadField<LocText>(controller, "_useCardBattleVFXLabel");

            var items = LiveItems(_boardAnims, _foilFocus, _frontEndVfx, _battleVfx);
            if (items.Count > 0) AddGroup(items, groupName: PanelName(_settingsType));
        }

        /// <summary>
        /// Returns null when no tab is known for the type. Loc returns the key itself when
        /// unresolved, and in that case the tab's visible text is used instead.
        /// </summary>
        private string PanelName(HUBTabbedSettingsController.SettingsType type) {
            if (!_typedTabs.TryGetValue(type, out var tab) || tab == null) return null;
            string key = tab.GetLocTextID();
            string resolved = Loc(key);
            if (!string.IsNullOrWhiteSpace(resolved) && resolved != key) return resolved;
            return TextOf(ReadField<LocText>(tab, "locTextObj"));
        }

        private static List<Selectable> LiveItems(params Selectable[] items) {
            return items.Where(Active).ToList();
        }

        /// <summary>
        /// Tab row groups move horizontally and sections move vertically. Tab is disabled inside
        /// each navigator because Tick switches groups, and Back in any navigator closes the
        /// overlay.
        /// </summary>
        private KeyboardNavigator AddGroup(List<Selectable> items, string groupName = null,
            bool horizontal = false, bool radioMode = false) {
            var g = new KeyboardNavigator(_router.Speech) {
                AllowTab = false,
                AllowVertical = !horizontal,
                AllowHorizontal = horizontal,
                RadioToggleMode = radioMode,
                GroupName = groupName,
                OnBack = Close
            };
            g.SetItems(items, LabelFor);
            _groups.Add(g);
            return g;
        }

        /// <summary>
        /// An empty or all-null list gives float.MaxValue, so such a section sorts last.
        /// </summary>
        private static float SectionKey(List<Selectable> items) {
            float best = float.MaxValue;
            foreach (var item in items) {
                if (item == null) continue;
                float y = ReadingOrder(item.transform);
                if (y < best) best = y;
            }
            return best;
        }

        /// <summary>
        /// Puts the applied value back silently and redraws it. This does nothing when there is no
        /// dropdown or no pending preview.
        /// </summary>
        private void RestoreResolutionPreview() {
            if (_res == null || _resPreview == _resCommitted) return;
            _res.SetValueWithoutNotify(_resCommitted);
            _res.RefreshShownValue();
            _resPreview = _resCommitted;
        }

        /// <summary>
        /// Resets state before closing the overlay. Clearing _group makes IsStillOpen false, so
        /// later Ticks and rebuilds stop. Errors from the overlay manager are logged, and the
        /// router is still deactivated.
        /// </summary>
        private void Close() {
            if (!_active) return;
            _active = false;
            _pendingContent = false;
            RestoreResolutionPreview();   // do not leave preview state in the saved dialog
            try {
                if (_overlayManager != null && _group != null &&
                    _overlayManager.IsOverlayOpen(_group)) _overlayManager.CloseOverlay(_group);
            } catch (Exception e) {
                Log.Error("HUBSettingsScreen.Close threw: " + e.Message);
            }
            _group = null;
            _router.Deactivate(this);
        }

        /// <summary>
        /// The overlay manager's answer wins when available. With no manager, or when it throws,
        /// the group's active state decides.
        /// </summary>
        private bool IsStillOpen() {
            if (_group == null) return false;
            try { if (_overlayManager != null) return _overlayManager.IsOverlayOpen(_group); }
            catch { }
            return _group.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Counts as settled when there is no AnimatedSetActive or it is visible and idle. An
        /// exception counts as settled so pending content cannot retry forever.
        /// </summary>
        private bool ShowSettled() {
            try {
                var animation = _group != null ? _group.GetComponent<AnimatedSetActive>() : null;
                return animation == null || animation.IsAnimationVisibleAndIdle();
            } catch { return true; }
        }

        /// <summary>
        /// Matches the control by reference against the discovered fields in a fixed order, then
        /// tries language buttons, and otherwise uses the navigator's default label.
        /// </summary>
        private string LabelFor(Selectable selectable) {
            if (ReferenceEquals(selectable, _back)) return Loc("global_back");
            if (selectable is Toggle tab && _tabs.TryGetValue(tab, out var pageTab))
                return TabLabel(tab, pageTab);
            if (ReferenceEquals(selectable, _migrate)) {
                var text = _migrate != null ? _migrate.GetComponentInChildren<TMP_Text>(false) : null;
                return text != null && !string.IsNullOrWhiteSpace(text.text)
                    ? text.text
                    : Loc("startup_tcgomigrate_title");
            }
            if (ReferenceEquals(selectable, _music)) return $"{Loc("settings_music")}, {Pct(_music)} percent";
            if (ReferenceEquals(selectable, _sfx)) return $"{Loc("settings_sfx")}, {Pct(_sfx)} percent";
            if (ReferenceEquals(selectable, _res) && _res != null) {
                // An out-of-range value gives an empty string, and JoinLabel then speaks only the
                // setting name.
                string resolution = _res.options != null && _res.value >= 0 && _res.value < _res.options.Count
                    ? _res.options[_res.value].text : "";
                return JoinLabel(Loc("overflow_resolution"), resolution);
            }
            if (ReferenceEquals(selectable, _windowed))
                return $"{Loc("overflow_windowed")}, {State(_windowed)}";
            if (ReferenceEquals(selectable, _hover))
                return $"{Loc("settings_hover_over")}, {State(_hover)}";
            if (ReferenceEquals(selectable, _reduced))
                return $"{Loc("settings_reducefx")}, {State(_reduced)}";
            if (ReferenceEquals(selectable, _boardAnims)) return GameBoardAnimationsLabel();
            if (ReferenceEquals(selectable, _foilFocus)) return FoilAnimationsLabel();
            if (ReferenceEquals(selectable, _frontEndVfx)) return FrontEndVfxLabel();
            if (ReferenceEquals(selectable, _battleVfx)) return BattleVfxLabel();

            var language = selectable.GetComponent<LanguageSelectionButton>();
            if (language != null) {
                // Uses the localized locale label, then the button's visible text, then the raw
                // locale tag.
                string name = Loc(language.localeLabel);
                if (string.IsNullOrWhiteSpace(name) || name == language.localeLabel) {
                    var text = selectable.GetComponentInChildren<TMP_Text>(false);
                    name = text != null && !string.IsNullOrWhiteSpace(text.text)
                        ? text.text : language.localeTag;
                }
                bool selected = false;
                // The current-language check fails quietly, and the button is then not marked
                // current.
                try { selected = language.localeTag == LocalizationManager.Instance?.GetCurrentLanguage(); }
                catch { }
                return selected ? $"{name}, current" : name;
            }
            return KeyboardNavigator.DefaultLabel(selectable);
        }

        /// <summary>
        /// Finds the row's heading. It searches the description's parent and then grandparent for
        /// the first LocText with text that is not one of the known description or value labels. It
        /// returns an empty string when none is found or a lookup throws.
        /// </summary>
        private string RowName(LocText description) {
            if (description == null) return "";
            try {
                var ownLabels = new HashSet<LocText>();
                foreach (var label in new[] {
                    _boardDescription, _boardValueLabel, _foilDescription, _foilValueLabel,
                    _frontEndDescription, _frontEndValueLabel, _battleDescription, _battleValueLabel
                })
                    if (label != null) ownLabels.Add(label);
                Transform scope = description.transform.parent;
                for (int depth = 0; depth < 2 && scope != null; depth++, scope = scope.parent) {
                    foreach (var candidate in scope.GetComponentsInChildren<LocText>(false)) {
                        if (candidate == null || ownLabels.Contains(candidate)) continue;
                        string text = TextOf(candidate);
                        if (!string.IsNullOrWhiteSpace(text))
                            return text;
                    }
                }
            } catch { }
            return "";
        }

        /// <summary>
        /// Builds the label from the live setting through GameManager, so the value is current
        /// right after a toggle. If that manager is missing or throws, it falls back to the texts
        /// shown on screen.
        /// </summary>
        private string GameBoardAnimationsLabel() {
            try {
                var settings = ManagerSingleton<GameManager>.instance?.Accessibility;
                if (settings != null) {
                    var setting = settings.GameBoardAnim;
                    bool value = setting.Value;
                    return JoinLabel(RowName(_boardDescription),
                        JoinLabel(Loc(BoolSettingBase.GetToggleLabel(value)),
                            Loc(GameBoardAnimSetting.GetDescription(value))));
                }
            } catch { }
            return JoinLabel(RowName(_boardDescription),
                JoinLabel(TextOf(_boardValueLabel), TextOf(_boardDescription)));
        }

        /// <summary>
        /// Same pattern as the board animation label, for the front-end effects toggle.
        /// </summary>
        private string FrontEndVfxLabel() {
            try {
                var settings = ManagerSingleton<GameManager>.instance?.Accessibility;
                if (settings != null) {
                    var setting = settings.UseFrontEndVFX;
                    bool value = setting.Value;
                    return JoinLabel(RowName(_frontEndDescription),
                        JoinLabel(Loc(BoolSettingBase.GetToggleLabel(value)),
                            Loc(UseFrontEndVFXBoolSetting.GetDescriptionForFrontEndVFX(value))));
                }
            } catch { }
            return JoinLabel(RowName(_frontEndDescription),
                JoinLabel(TextOf(_frontEndValueLabel), TextOf(_frontEndDescription)));
        }

        /// <summary>
        /// Same pattern as the board animation label, for the card battle effects toggle.
        /// </summary>
        private string BattleVfxLabel() {
            try {
                var settings = ManagerSingleton<GameManager>.instance?.Accessibility;
                if (settings != null) {
                    var setting = settings.UseCardBattleVFX;
                    bool value = setting.Value;
                    return JoinLabel(RowName(_battleDescription),
                        JoinLabel(Loc(BoolSettingBase.GetToggleLabel(value)),
                            Loc(UseCardBattleVFXBoolSetting.GetDescriptionForCardBattleVFX(value))));
                }
            } catch { }
            return JoinLabel(RowName(_battleDescription),
                JoinLabel(TextOf(_battleValueLabel), TextOf(_battleDescription)));
        }

        /// <summary>
        /// Reads the option from the selector, else from GameManager. Either path adds
        /// "unavailable" unless the label is blank, matching the way Tick swallows Enter on this
        /// row.
        /// </summary>
        private string FoilAnimationsLabel() {
            try {
                CardFoilAnimOption option;
                if (_foilSelector != null) option = _foilSelector.GetValue<CardFoilAnimOption>();
                else option = ManagerSingleton<GameManager>.instance.Accessibility.CardFoilAnim.Value;
                return Unchangeable(JoinLabel(RowName(_foilDescription),
                    JoinLabel(Loc(option.ToString()), Loc(CardFoilAnimSetting.GetDescription(option)))));
            } catch { }
            return Unchangeable(JoinLabel(RowName(_foilDescription),
                JoinLabel(FoilValueText(), TextOf(_foilDescription))));
        }

        /// <summary>
        /// The name comes from the localized tab id, then the tab's visible text, then the raw key.
        /// "Unavailable" is added only for a tab that cannot be clicked and is not already
        /// selected.
        /// </summary>
        private static string TabLabel(Toggle toggle, PageDragTab tab) {
            string key = tab.GetLocTextID();
            string name = Loc(key);
            if (string.IsNullOrWhiteSpace(name) || name == key)
                name = TextOf(ReadField<LocText>(tab, "locTextObj"));
            if (string.IsNullOrWhiteSpace(name)) name = key;
            string selected = toggle.isOn ? "selected" : "not selected";
            return !toggle.interactable && !toggle.isOn
                ? $"{name}, {selected}, unavailable"
                : $"{name}, {selected}";
        }

        /// <summary>
        /// Uses the localized name of the selector's value when it resolves, else the selector's
        /// visible text.
        /// </summary>
        private string FoilValueText() {
            if (_foilSelector != null) {
                try {
                    var value = _foilSelector.GetValue<CardFoilAnimOption>();
                    string key = value.ToString();
                    string friendly = Loc(key);
                    if (!string.IsNullOrWhiteSpace(friendly) && friendly != key) return friendly;
                } catch { }
            }
            return TextOf(_foilValueLabel);
        }

        /// <summary>
        /// Trims both parts, drops blanks and collapses case-insensitive repeats. ("Music",
        /// "music") gives "Music", ("", "On") gives "On", and ("A", "B") gives "A, B".
        /// </summary>
        private static string JoinLabel(string first, string second) {
            first = first?.Trim() ?? "";
            second = second?.Trim() ?? "";
            if (first.Length == 0) return second;
            if (second.Length == 0 || string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
                return first;
            return first + ", " + second;
        }

        /// <summary>
        /// Prefers the text currently shown, else the localized resource id. It returns an empty
        /// string for null or on error.
        /// </summary>
        private static string TextOf(LocText text) {
            if (text == null) return "";
            try {
                string value = text.CurrentText;
                if (!string.IsNullOrWhiteSpace(value)) return value;
                return Loc(text.resourceId);
            } catch { return ""; }
        }

        /// <summary>
        /// Position within the range as a whole percent. With min 0, max 2 and value 0.5,
        /// InverseLerp gives 0.25 and the result is 25.
        /// </summary>
        private static int Pct(Slider slider) =>
            Mathf.RoundToInt(Mathf.InverseLerp(slider.minValue, slider.maxValue, slider.value) * 100f);

        private static string Unchangeable(string label) {
            return string.IsNullOrWhiteSpace(label) ? label : label + ", unavailable";
        }

        private static string State(Toggle toggle) => Loc(BoolSettingBase.GetToggleLabel(toggle.isOn));
        private static bool Active(Selectable selectable) =>
            selectable != null && selectable.isActiveAndEnabled;

        /// <summary>
        /// Returns the id itself when the lookup is empty, marked missing or throws. Callers
        /// compare the result with the key to tell that it did not resolve. An empty id gives an
        /// empty string.
        /// </summary>
        private static string Loc(string id) {
            if (string.IsNullOrEmpty(id)) return "";
            try {
                string value = LocalizationManager.Instance?.GetString(id);
                if (!string.IsNullOrWhiteSpace(value) && !value.Contains("(Missing)")) return value;
            } catch { }
            return id;
        }
        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. The most derived match is used, and a value of another type gives null.
        /// </summary>
        private static T ReadField<T>(object instance, string name) where T : class {
            for (var type = instance.GetType(); type != null; type = type.BaseType) {
                var field = type.GetField(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) return field.GetValue(instance) as T;
            }
            return null;
        }
        /// <summary>
        /// Unlike ReadField, it keeps searching base types when a field is found but its value is
        /// not a T. It returns fallback when nothing matches.
        /// </summary>
        private static T ReadValueField<T>(object instance, string name, T fallback) where T : struct {
            for (var type = instance.GetType(); type != null; type = type.BaseType) {
                var value = type.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                                               BindingFlags.NonPublic)?.GetValue(instance);
                if (value is T typed) return typed;
            }
            return fallback;
        }
        /// <summary>
        /// Height dominates and x breaks ties, so smaller keys are higher and then further left. At
        /// y=100, x=50 the key is -999950, and at y=90, x=0 it is -900000, so the first sorts
        /// before the second.
        /// </summary>
        private static float ReadingOrder(Transform transform) {
            var p = transform.position;
            return -p.y * 10000f + p.x;
        }
    }
}
