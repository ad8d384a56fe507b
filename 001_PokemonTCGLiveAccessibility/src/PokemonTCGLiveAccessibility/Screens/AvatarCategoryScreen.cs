using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using EnhancedUI.EnhancedScroller;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Avatar.Customizations;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Wardrobe category item-list screen. Patches
    /// HUBProfileController.SelectCategory to detect when the player drills into
    /// a wardrobe category (Face, Eyes, Hair, Hats, etc.); exposes the items as
    /// a grid with the owned-vs-available state in each announcement.
    ///
    /// Activation: SelectCategory postfix. ResetFromClose postfix handles
    /// collapse from any cause.
    ///
    /// Sub-tabs:
    ///  - Intro/Victory (categories 8, 9, 10, 12): ColoredEventTriggerToggle
    ///    pair named "Intro"/"Victory", found by walking up from the items scroller.
    ///  - Face/Eyes: plain UI.Toggle pair with names "Face"/"Eyes" under
    ///    AvatarGroupObjectsController._faceSelectorGameObject.
    ///  - Glasses: plain UI.Toggle pair with names "Frames"/"Lenses" under
    ///    AvatarGroupObjectsController._glassesSelectorGameObject.
    /// All are resolved into _tab0Toggle/_tab1Toggle regardless of underlying widget type.
    /// </summary>
    internal sealed class AvatarCategoryScreen : IScreenHandler
    {
        // Section order. Up walks forward through this list, Down walks
        // backward. Arrow-key handlers dispatch by section identity.
        private enum Section { Items, Slider, Colors, Tabs, Back }
        /// <summary>
        /// Items is first and Back last; EscapeDown and EscapeUp walk this array by index, so its
        /// order defines the navigation.
        /// </summary>
        private static readonly Section[] s_orderedSections =
        {
            Section.Items, Section.Slider, Section.Colors, Section.Tabs, Section.Back,
        };

        // Per-press step for sliders that drive AvatarGroupObjectsController._*Slider.
        // 0.05f gives 20 stops across 0..1.
        private const float SliderStep = 0.05f;

        public string Name => "AvatarCategory";

        /// <summary>
        /// The Harmony postfixes are static and reach the screen only through this field; the most
        /// recently constructed instance receives every callback.
        /// </summary>
        private static AvatarCategoryScreen _instance;
        private readonly ScreenRouter _router;
        private HUBProfileController _controller;
        /// <summary>
        /// -1 is the "no category" value; SelectCategory(-1) collapses the panel and
        /// CloseCategoryPanel sends the same value.
        /// </summary>
        private SharedSDKUtils.AvatarCustomizationType _category = (SharedSDKUtils.AvatarCustomizationType)(-1);
        private int _index;
        private bool _active;

        private Section _section = Section.Items;
        private int _tabIndex;
        private Selectable _tab0Toggle;
        private Selectable _tab1Toggle;

        // Colors strip. Each swatch is a Toggle inside the active group of
        // AvatarGroupObjectsController._colorGroupObjectDict.
        private readonly List<Toggle> _colorSwatches = new List<Toggle>();
        private int _colorIndex;
        private string _colorSectionName = string.Empty;

        // Back button of the category panel
        // (AvatarGroupObjectsController._closeListButton).
        private Button _backButton;

        // Slider navigation. Left/Right adjusts the current slider; Down/Up
        // cycles between sliders then exits to the next section.
        private readonly List<Slider> _sliders = new List<Slider>();
        private readonly List<string> _sliderNames = new List<string>();
        private int _sliderIndex;
        private bool BackAvailable => _backButton != null;

        // Resolved reflection members on HUBProfileController.
        private static FieldInfo _currSortedItemDataField;
        private static FieldInfo _selectedItemIndexField;
        private static FieldInfo _itemsPerRowField;
        private static FieldInfo _spawnedPhraseCustomizationsField;
        private static MethodInfo _getEquippedIndexMethod;
        private static MethodInfo _isOwnedMethod;

        public AvatarCategoryScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance; no other reference is kept.
            new AvatarCategoryScreen(router);

            var t = typeof(HUBProfileController);
            // Each lookup may return null when the game type differs; every later use checks its
            // member and falls back to a default (1 column, index 0, not owned, no items).
            _currSortedItemDataField = AccessTools.Field(t, "_currSortedItemData");
            _selectedItemIndexField = AccessTools.Field(t, "_selectedItemIndex");
            _itemsPerRowField = AccessTools.Field(t, "_itemsPerRow");
            _spawnedPhraseCustomizationsField = AccessTools.Field(t, "_spawnedPhraseCustomizations");
            _getEquippedIndexMethod = AccessTools.Method(t, "GetIndexForEquippedCustOfCurrentType");
            _isOwnedMethod = AccessTools.Method(t, "IsOwned", new Type[] { typeof(AvatarCustomizationData) });

            // Explicitly resolve and patch SelectCategory. ResetFromClose is
            // optional — Install should not fail if it's missing.
            MethodInfo selectCategory = AccessTools.Method(t, "SelectCategory");
            // Without this patch the screen is never activated, so Install stops here and nothing
            // else is patched.
            if (selectCategory == null)
            {
                Log.Error("AvatarCategoryScreen: could not resolve HUBProfileController.SelectCategory");
                return;
            }
            harmony.Patch(selectCategory,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AvatarCategoryScreen), nameof(SelectCategory_Postfix))));

            MethodInfo resetFromClose = AccessTools.Method(t, "ResetFromClose");
            if (resetFromClose != null)
            {
                harmony.Patch(resetFromClose,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AvatarCategoryScreen), nameof(ResetFromClose_Postfix))));
            }

            Log.Info("AvatarCategoryScreen installed");
        }

        private static void SelectCategory_Postfix(HUBProfileController __instance,
                                                   SharedSDKUtils.AvatarCustomizationType category)
        {
            if (_instance == null) return;

            // Collapse: SelectCategory(none).
            if (category == (SharedSDKUtils.AvatarCustomizationType)(-1))
            {
                _instance.DeactivateIfActive();
                return;
            }

            _instance._controller = __instance;
            // Read _section before anything else changes it. When a sub-tab switch re-fires
            // SelectCategory while the player is on the Tabs section, the cursor stays on Tabs and
            // the item index restarts at 0 instead of jumping to the equipped item.
            bool keepTabs = _instance._section == Section.Tabs;
            _instance._category = category;
            _instance._index = keepTabs ? 0 : _instance.GetEquippedIndex();
            // Only the first SelectCategory activates the screen through the router; later calls
            // on an already active screen just re-announce.
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
                return;
            }
            // Already active (e.g. a sub-tab switch re-selected the category):
            // re-announce with header to confirm the new contents.
            _instance.Announce(includeHeader: true);
        }

        private static void ResetFromClose_Postfix(HUBProfileController __instance)
        {
            if (_instance == null) return;
            // Ignore resets from a different controller instance than the one this screen is
            // tracking.
            if (_instance._controller != __instance) return;
            _instance.DeactivateIfActive();
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call after activation reaches the router.
        /// </summary>
        private void DeactivateIfActive()
        {
            if (!_active) return;
            _active = false;
            _router.Deactivate(this);
            _controller = null;
        }

        public void OnEnter()
        {
            // Every fresh entry starts on the items grid, whatever section was left last time.
            _section = Section.Items;
            // Tabs must be discovered before DiscoverSlider runs, because the Glasses slider set
            // depends on whether _tab1Toggle (Lenses) is on; swapping these calls would always
            // resolve the Frames slider on entry.
            DiscoverSubTabs();
            DiscoverColorSwatches();
            DiscoverSlider();
            DiscoverBackButton();
            Announce(includeHeader: true);
        }

        public void OnResume()
        {
            // Modals may close with arbitrary focus state. Re-discover at the
            // current section and re-announce so the player knows where they are.
            DiscoverSubTabs();
            DiscoverColorSwatches();
            DiscoverSlider();
            DiscoverBackButton();
            Announce(includeHeader: false);
        }

        public void OnExit()
        {
        }

        public void RespeakAll()
        {
            Announce(includeHeader: true);
        }

        // Tab layout per category.
        private static bool HasIntroVictorySubTabs(SharedSDKUtils.AvatarCustomizationType type)
        {
            return type == (SharedSDKUtils.AvatarCustomizationType)8
                || type == (SharedSDKUtils.AvatarCustomizationType)9
                || type == (SharedSDKUtils.AvatarCustomizationType)10
                || type == (SharedSDKUtils.AvatarCustomizationType)12;
        }

        private static bool HasFaceEyesSubTabs(SharedSDKUtils.AvatarCustomizationType type)
        {
            return type == (SharedSDKUtils.AvatarCustomizationType)0; // Face
        }

        private static bool HasFramesLensesSubTabs(SharedSDKUtils.AvatarCustomizationType type)
        {
            return type == (SharedSDKUtils.AvatarCustomizationType)16; // GLASSES
        }

        private static bool HasSubTabs(SharedSDKUtils.AvatarCustomizationType type)
        {
            return HasIntroVictorySubTabs(type) || HasFaceEyesSubTabs(type) || HasFramesLensesSubTabs(type);
        }

        private (string, string) GetTabPair()
        {
            if (HasFaceEyesSubTabs(_category)) return ("Face", "Eyes");
            if (HasFramesLensesSubTabs(_category)) return ("Frames", "Lenses");
            return ("Intro", "Victory");
        }

        private string GetTabLabel(int index)
        {
            var (first, second) = GetTabPair();
            return index == 0 ? first : second;
        }

        private void DiscoverSubTabs()
        {
            _tab0Toggle = null;
            _tab1Toggle = null;
            if (!HasSubTabs(_category) || _controller == null) return;

            if (HasFaceEyesSubTabs(_category))
            {
                DiscoverPlainTogglePair("_faceSelectorGameObject", "Face", "Eyes");
                return;
            }
            if (HasFramesLensesSubTabs(_category))
            {
                DiscoverPlainTogglePair("_glassesSelectorGameObject", "Frames", "Lenses");
                return;
            }

            DiscoverIntroVictoryTabs();
        }

        /// <summary>
        /// Resolve a pair of plain UI.Toggles named ({firstName}, {secondName})
        /// from inside the wrapping GameObject indicated by an
        /// AvatarGroupObjectsController selector field.
        /// </summary>
        private void DiscoverPlainTogglePair(string selectorFieldName,
                                             string firstName,
                                             string secondName)
        {
            var controller = AccessTools.Field(typeof(HUBProfileController), "_avatarGroupObjectsController")
                ?.GetValue(_controller) as AvatarGroupObjectsController;
            if (controller == null)
            {
                Log.Info($"AvatarCategory tabs: AvatarGroupObjectsController null for {_category}");
                return;
            }

            GameObject selectorGo = AccessTools.Field(typeof(AvatarGroupObjectsController), selectorFieldName)
                ?.GetValue(controller) as GameObject;
            if (selectorGo == null)
            {
                Log.Info($"AvatarCategory tabs: AvatarGroupObjectsController.{selectorFieldName} is null");
                return;
            }

            Toggle first = FindToggleByName(selectorGo.transform, firstName);
            Toggle second = FindToggleByName(selectorGo.transform, secondName);
            if (first != null && second != null)
            {
                _tab0Toggle = first;
                _tab1Toggle = second;
                Log.Info($"AvatarCategory tabs: discovered {firstName}/{secondName} under '{selectorGo.name}'");
            }
            else
            {
                Log.Info($"AvatarCategory tabs: {firstName}/{secondName} pair not found under '{selectorGo.name}' (first={first != null} second={second != null})");
            }
        }

        private void DiscoverIntroVictoryTabs()
        {
            Transform anchor = null;
            // The catchphrase categories anchor on the phrase scroll; the other Intro/Victory
            // categories anchor on the items scroller.
            if (_category == (SharedSDKUtils.AvatarCustomizationType)8
                || _category == (SharedSDKUtils.AvatarCustomizationType)9)
            {
                // Catchphrase categories anchor on the phrase ScrollRect.
                ScrollRect phraseScroll = AccessTools.Field(typeof(HUBProfileController), "_phraseScrollRect")
                    ?.GetValue(_controller) as ScrollRect;
                anchor = phraseScroll?.transform;
            }
            else
            {
                var anchorScroller = AccessTools.Field(typeof(HUBProfileController), "_avatarEnhancedScroller")
                    ?.GetValue(_controller) as EnhancedScroller;
                anchor = anchorScroller != null ? anchorScroller.transform : null;
            }
            if (anchor == null)
            {
                Log.Info($"AvatarCategory tabs: no scroll anchor for {_category}");
                return;
            }

            // Start at the anchor's parent and climb; the nearest ancestor whose subtree, inactive
            // objects included, holds both an "Intro" and a "Victory" toggle wins. Reaching the
            // root without a pair leaves both tab fields null.
            for (Transform parent = anchor.parent; parent != null; parent = parent.parent)
            {
                ColoredEventTriggerToggle[] toggles =
                    parent.GetComponentsInChildren<ColoredEventTriggerToggle>(true);

                ColoredEventTriggerToggle intro = null, victory = null;
                foreach (var t in toggles)
                {
                    if (t == null) continue;
                    var name = t.gameObject.name;
                    // Names match case-insensitively, and only the first toggle of each name is
                    // kept, in the order GetComponentsInChildren returns them.
                    if (intro == null && string.Equals(name, "Intro", StringComparison.OrdinalIgnoreCase)) intro = t;
                    else if (victory == null && string.Equals(name, "Victory", StringComparison.OrdinalIgnoreCase)) victory = t;
                }

                if (intro != null && victory != null)
                {
                    _tab0Toggle = intro.MyToggle;
                    _tab1Toggle = victory.MyToggle;
                    Log.Info($"AvatarCategory tabs: discovered Intro/Victory at ancestor '{parent.name}' for {_category}");
                    return;
                }
            }

            Log.Info($"AvatarCategory tabs: walked up from anchor, no Intro/Victory pair found for {_category}");
        }

        private static Toggle FindToggleByName(Transform root, string name)
        {
            // The root itself is included, and inactive objects are searched; a named object
            // without a Toggle is passed over.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                if (string.Equals(t.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    var tog = t.GetComponent<Toggle>();
                    if (tog != null) return tog;
                }
            }
            return null;
        }

        /// <summary>
        /// Both tabs must resolve; a single toggle does not make the section available.
        /// </summary>
        private bool TabsAvailable => _tab0Toggle != null && _tab1Toggle != null;

        /// <summary>True when the current category has a Colors strip with swatches.</summary>
        private bool ColorsAvailable => _colorSwatches.Count > 0;

        private static bool HasColorStrip(SharedSDKUtils.AvatarCustomizationType type)
        {
            return type == (SharedSDKUtils.AvatarCustomizationType)0   // Face
                || type == (SharedSDKUtils.AvatarCustomizationType)2;  // Hair
        }

        /// <summary>
        /// Find the active color group for the current category and gather
        /// its Toggle children. The active group is the first one whose
        /// _localGameObject is activeInHierarchy.
        /// </summary>
        private void DiscoverColorSwatches()
        {
            _colorSwatches.Clear();
            _colorSectionName = string.Empty;
            if (!HasColorStrip(_category) || _controller == null) return;

            var accips = AccessTools.Field(typeof(HUBProfileController), "_avatarGroupObjectsController")
                ?.GetValue(_controller) as AvatarGroupObjectsController;
            if (accips == null) return;

            var dict = AccessTools.Field(typeof(AvatarGroupObjectsController), "_colorGroupObjectDict")
                ?.GetValue(accips) as System.Collections.IDictionary;
            if (dict == null) return;

            // Pick the first group whose _localGameObject is non-null and
            // activeInHierarchy.
            var activeId = (ColorGroupID)5;
            ScrollRect activeScroll = null;
            // The first active group found in the dictionary's enumeration order wins; if several
            // are visible at once, later ones are ignored.
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                if (!(entry.Value is ColorGroupObjects group)) continue;
                if (group._localGameObject == null) continue;
                if (!group._localGameObject.activeInHierarchy) continue;
                activeId = (ColorGroupID)entry.Key;
                activeScroll = group._localScrollRect;
                break;
            }

            if (activeScroll == null || activeScroll.content == null)
            {
                Log.Info($"AvatarCategory colors: no active color group visible for {_category}");
                return;
            }

            // Each active Toggle under the scroll's content is a swatch, kept
            // in hierarchy order.
            foreach (var child in activeScroll.content.GetComponentsInChildren<Toggle>(false))
            {
                if (child != null) _colorSwatches.Add(child);
            }
            _colorSectionName = GetColorSectionName(activeId);
            Log.Info($"AvatarCategory colors: {activeId} → {_colorSwatches.Count} swatches");
        }

        private static string GetColorSectionName(ColorGroupID id)
        {
            switch (id)
            {
                case ColorGroupID.SkinColor:    return "Skin tone";
                case ColorGroupID.SkinColorCommander: return "Skin tone";
                case ColorGroupID.EyeColor:     return "Eye color";
                case ColorGroupID.EyeColorCommander:  return "Eye color";
                case ColorGroupID.HairColor:    return "Hair color";
                default: return "Color";
            }
        }

        /// <summary>
        /// Resolve AvatarGroupObjectsController._closeListButton, the Back
        /// button of the category panel.
        /// </summary>
        private void DiscoverBackButton()
        {
            _backButton = null;
            if (_controller == null) return;

            var accips = AccessTools.Field(typeof(HUBProfileController), "_avatarGroupObjectsController")
                ?.GetValue(_controller) as AvatarGroupObjectsController;
            if (accips == null)
            {
                Log.Info("AvatarCategory back: HUBProfileController._avatarGroupObjectsController is null");
                return;
            }

            var btnField = AccessTools.Field(typeof(AvatarGroupObjectsController), "_closeListButton");
            _backButton = btnField?.GetValue(accips) as Button;
            if (_backButton == null)
            {
                Log.Info("AvatarCategory back: AvatarGroupObjectsController._closeListButton is null (HUD not yet wired?)");
            }
        }


        /// <summary>True when the current category has a slider widget (Hair category 2; Glasses category 16).</summary>
        private bool SliderAvailable => _sliders.Count > 0;
        /// <summary>
        /// Returns null for an out-of-range index so callers can bail out instead of throwing.
        /// </summary>
        private Slider CurrentSlider => (_sliderIndex >= 0 && _sliderIndex < _sliders.Count) ? _sliders[_sliderIndex] : null;

        private static bool HasSlider(SharedSDKUtils.AvatarCustomizationType type)
        {
            return type == (SharedSDKUtils.AvatarCustomizationType)2    // Hair (tint)
                || type == (SharedSDKUtils.AvatarCustomizationType)16;  // Glasses
        }

        /// <summary>
        /// Resolve the category's slider(s) from AvatarGroupObjectsController's
        /// fields. Category 2 (Hair) has one tint slider. Category 16 (Glasses)
        /// depends on the sub-tab: the Lenses tab exposes the lens color and
        /// transparency sliders, otherwise the frames color slider.
        /// </summary>
        private void DiscoverSlider()
        {
            _sliders.Clear();
            _sliderNames.Clear();
            if (!HasSlider(_category) || _controller == null) return;

            var ago = AccessTools.Field(typeof(HUBProfileController), "_avatarGroupObjectsController")
                ?.GetValue(_controller) as AvatarGroupObjectsController;
            if (ago == null) return;

            if (_category == (SharedSDKUtils.AvatarCustomizationType)2)
            {
                AddSliderIfNotNull(ago, "_colorHairSlider", "Hair tint");
            }
            else if (_category == (SharedSDKUtils.AvatarCustomizationType)16)
            {
                // This reads the toggle found by DiscoverSubTabs, so it reflects the tab that was
                // on at the last discovery. An off or absent Lenses toggle falls through to the
                // Frames slider.
                bool onLensesTab = _tab1Toggle is Toggle t1 && t1.isOn;
                if (onLensesTab)
                {
                    AddSliderIfNotNull(ago, "_lensesColorSlider", "Lens color");
                    AddSliderIfNotNull(ago, "_lensesAlphaSlider", "Lens transparency");
                }
                else
                {
                    AddSliderIfNotNull(ago, "_framesColorSlider", "Frames color");
                }
            }

            if (_sliders.Count > 0)
                Log.Info($"AvatarCategory slider: {_category} → {_sliders.Count} sliders ({string.Join(", ", _sliderNames)})");
            else
                Log.Info($"AvatarCategory slider: {_category} → no sliders resolved");
        }

        /// <summary>
        /// Name and slider are added together so _sliderNames stays index-aligned with _sliders.
        /// </summary>
        private void AddSliderIfNotNull(AvatarGroupObjectsController ago, string fieldName, string label)
        {
            Slider s = AccessTools.Field(typeof(AvatarGroupObjectsController), fieldName)
                ?.GetValue(ago) as Slider;
            if (s != null)
            {
                _sliders.Add(s);
                _sliderNames.Add(label);
            }
        }

        /// <summary>
        /// Find the swatch whose Toggle is `isOn == true`. Returns 0 as a fallback.
        /// </summary>
        private int GetEquippedColorIndex()
        {
            for (int i = 0; i < _colorSwatches.Count; i++)
            {
                if (_colorSwatches[i] != null && _colorSwatches[i].isOn) return i;
            }
            return 0;
        }

        public string StateSignature()
        {
            // Only category and item index feed the signature; section, tab, color and slider
            // positions are not part of it.
            return $"AvatarCategory|{_category}|{_index}";
        }

        public void Tick()
        {
            // Controller destroyed without a clean Escape — collapse gracefully.
            if (_controller == null) { DeactivateIfActive(); return; }
            // Key polling is skipped while the window is unfocused so presses in other
            // applications are not acted on.
            if (!Application.isFocused) return;

            // Escape and Backspace close the panel from any section; they are checked before
            // section dispatch.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Backspace))
            {
                CloseCategoryPanel();
                return;
            }

            if (_section == Section.Back) { TickBack(); return; }
            if (_section == Section.Tabs) { TickTabs(); return; }
            if (_section == Section.Colors) { TickColors(); return; }
            if (_section == Section.Slider) { TickSlider(); return; }
            TickItems();
        }

        private void TickItems()
        {
            var items = GetItems();
            if (items == null || items.Count == 0) return;

            // Phrase categories detect their column count from the spawned
            // entries; all other categories use _itemsPerRow
            // (`index / perRow` picks the row, `index % perRow` picks the column).
            bool isPhraseCategory = IsPhraseCategory(_category);
            // perRow is at least 1 so the row and column math never divides by zero.
            int perRow = Math.Max(1, isPhraseCategory ? DetectPhraseColumns() : GetItemsPerRow());

            // Down/Up move along the column; crossing the top edge of the grid
            // hands off to the next available section.
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // Don't cross off the right edge of the current row.
                MoveHorizontalInGrid(1, items.Count, perRow);
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                MoveHorizontalInGrid(-1, items.Count, perRow);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                MoveVerticalInGrid(1, items.Count, perRow);
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                bool moved = MoveVerticalInGrid(-1, items.Count, perRow);
                Log.Info($"AvatarCategory items Up: _index={_index} perRow={perRow} moved={moved}");
                // Up from the top row hands off to the sections above the grid; Down past the last
                // row does nothing.
                if (!moved) EscapeUp(Section.Items);
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                ActivateCurrent();
            }
        }

        private void TickTabs()
        {
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // _tabIndex stays within 0..1; presses at either end are ignored without speech.
                if (_tabIndex < 1) { _tabIndex++; AnnounceTab(); }
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (_tabIndex > 0) { _tabIndex--; AnnounceTab(); }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                EscapeDown(Section.Tabs);
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                EscapeUp(Section.Tabs);
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                ActivateTab();
            }
        }

        private void TickColors()
        {
            // Swatches vanished (HUD reset); fall back to the items grid.
            if (_colorSwatches.Count == 0)
            {
                // Swatches vanished (HUD reset) are handled before any key is read, so the player
                // is not stuck in an empty strip.
                _section = Section.Items;
                Announce(includeHeader: true);
                return;
            }

            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (_colorIndex < _colorSwatches.Count - 1) { _colorIndex++; AnnounceColor(includeHeader: false); }
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (_colorIndex > 0) { _colorIndex--; AnnounceColor(includeHeader: false); }
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                EscapeDown(Section.Colors);
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                EscapeUp(Section.Colors);
            }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                ActivateColor();
            }
        }

        // Down escape: walk backward through the section order and enter the
        // first section that's actually available for the current category.
        private void EscapeDown(Section from)
        {
            // Items sits at position 0 and TryEnterSection always accepts it, so a Down escape
            // from any other section always lands somewhere.
            for (int i = System.Array.IndexOf(s_orderedSections, from) - 1; i >= 0; i--)
            {
                if (TryEnterSection(s_orderedSections[i])) return;
            }
        }

        // Up escape: walk forward.
        private void EscapeUp(Section from)
        {
            // An Up escape that finds nothing available leaves the section unchanged and says
            // nothing. From Back the loop never runs.
            for (int i = System.Array.IndexOf(s_orderedSections, from) + 1; i < s_orderedSections.Length; i++)
            {
                if (TryEnterSection(s_orderedSections[i])) return;
            }
        }

        /// <summary>
        /// Walk into the target section if it has anything to show. Returns true
        /// on success (section entered + announced), false to let the caller
        /// keep walking. Items is always a valid landing spot.
        /// </summary>
        private bool TryEnterSection(Section target)
        {
            switch (target)
            {
                case Section.Back:
                    if (BackAvailable) { EnterBackSection(); return true; }
                    return false;
                case Section.Tabs:
                    // Tabs are not re-discovered here; availability comes from the last
                    // DiscoverSubTabs call.
                    if (TabsAvailable) { EnterTabsSection(); return true; }
                    return false;
                case Section.Colors:
                    if (HasColorStrip(_category))
                    {
                        // Swatches are re-gathered on every entry because the visible color group
                        // can change while the player is elsewhere.
                        DiscoverColorSwatches();
                        if (ColorsAvailable) { EnterColorsSection(); return true; }
                    }
                    return false;
                case Section.Slider:
                    if (HasSlider(_category))
                    {
                        // Sliders are re-resolved on every entry so the Glasses set follows the
                        // current Frames/Lenses tab.
                        DiscoverSlider();
                        if (SliderAvailable) { EnterSliderSection(); return true; }
                    }
                    return false;
                case Section.Items:
                    _section = Section.Items;
                    Announce(includeHeader: true);
                    return true;
                default:
                    return false;
            }
        }

        private void TickBack()
        {
            // Back lost between Enter and now (HUD reset, modal swap): drop to
            // the next section below Back.
            if (!BackAvailable) { EscapeDown(Section.Back); return; }

            if (Input.GetKeyDown(KeyCode.DownArrow)) { EscapeDown(Section.Back); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            {
                ActivateBack();
            }
        }

        private void EnterBackSection()
        {
            _section = Section.Back;
            Log.Info("AvatarCategory: entering back section");
            AnnounceBack();
        }

        private void AnnounceBack()
        {
            if (_backButton != null) _backButton.Select();
            _router.Speech.Say("Back", interrupt: true);
        }

        private void ActivateBack()
        {
            if (_backButton == null) return;
            // Invoke the game's OnClick delegate directly, like a mouse click.
            _backButton.onClick?.Invoke();
        }

        /// <summary>
        /// Slider section: Left/Right nudge the current slider by SliderStep,
        /// Down/Up cycles between available sliders. At top/bottom edges,
        /// escape to adjacent sections like the other zones.
        /// </summary>
        private void TickSlider()
        {
            // Sliders gone since entry drop the player to the section below instead of leaving a
            // dead section.
            if (!SliderAvailable) { EscapeDown(Section.Slider); return; }

            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                AdjustSlider(+1);
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                AdjustSlider(-1);
            }
            else if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                // Up and Down first cycle within the sliders and only escape at the first or last
                // one.
                if (_sliderIndex > 0) { _sliderIndex--; AnnounceSlider(includeHeader: true); }
                else EscapeUp(Section.Slider);
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (_sliderIndex < _sliders.Count - 1) { _sliderIndex++; AnnounceSlider(includeHeader: true); }
                else EscapeDown(Section.Slider);
            }
        }

        private void EnterSliderSection()
        {
            _section = Section.Slider;
            // Start on the first slider.
            _sliderIndex = 0;
            Log.Info($"AvatarCategory: entering slider section, count={_sliders.Count}");
            AnnounceSlider(includeHeader: true);
        }

        private void AnnounceSlider(bool includeHeader)
        {
            var s = CurrentSlider;
            if (s == null) return;
            s.Select();

            // Example: a value of 0.35 is spoken as "35 percent".
            int pct = Mathf.RoundToInt(s.value * 100f);
            // Guarded in case the two lists ever differ in length; a missing name just omits the
            // header.
            string name = _sliderIndex < _sliderNames.Count ? _sliderNames[_sliderIndex] : string.Empty;
            string line = $"{pct} percent";
            if (includeHeader && !string.IsNullOrEmpty(name)) line = $"{name}, {line}";
            _router.Speech.Say(line, interrupt: true);
        }

        private void AdjustSlider(int direction)
        {
            var s = CurrentSlider;
            if (s == null) return;
            // Clamp01 bounds the value to 0..1. Example: 0.98 plus one step is 1.03 and becomes
            // 1.0; pressing again at 1.0 yields no change and returns without speaking.
            float next = Mathf.Clamp01(s.value + (direction * SliderStep));
            if (Mathf.Approximately(next, s.value)) return;
            // Write the value; the slider's own onValueChanged listeners drive
            // the actual avatar update.
            s.value = next;
            AnnounceSlider(includeHeader: false);
        }

        private int GetActiveTabIndex()
        {
            // Face/Eyes and Frames/Lenses are plain UI.Toggle pairs;
            // ask the .isOn fields directly.
            if (HasFaceEyesSubTabs(_category) || HasFramesLensesSubTabs(_category))
            {
                // Plain toggle pairs: the second tab is active only when its toggle is on;
                // otherwise the first tab is reported.
                return (_tab1Toggle is Toggle t1 && t1.isOn) ? 1 : 0;
            }

            // Intro/Victory pair: derive the active tab from the category.
            switch (_category)
            {
                // Categories 9 and 12 are the Victory entries in GetItemsSectionName, so they map
                // to the second tab.
                case (SharedSDKUtils.AvatarCustomizationType)9:
                case (SharedSDKUtils.AvatarCustomizationType)12:
                    return 1;
                default:
                    return 0;
            }
        }

        private void AnnounceTab()
        {
            var t = _tabIndex == 0 ? _tab0Toggle : _tab1Toggle;
            if (t == null) return;
            t.Select();
            // The count is always "of 2" because every sub-tab layout is a two-toggle pair.
            _router.Speech.Say($"{GetTabLabel(_tabIndex)}, {_tabIndex + 1} of 2", interrupt: true);
        }

        private void ActivateTab()
        {
            var t = _tabIndex == 0 ? _tab0Toggle : _tab1Toggle;
            if (t == null) return;
            // Plain UI.Toggle path: just set isOn = true (the game's own
            // tab-switch handler runs via the Toggle's onValueChanged).
            if (t is Toggle toggle)
            {
                // The write happens only when the toggle is off, so activating the current tab
                // does not reassign it.
                if (!toggle.isOn) toggle.isOn = true;
            } else if (t is Button btn)
            {
                btn.onClick?.Invoke();
            }
            // Stay on the Tabs section in case the user wants to switch again.
            // For Intro/Victory, SelectCategory re-fires and its postfix
            // re-announces.
            if (HasFaceEyesSubTabs(_category) || HasFramesLensesSubTabs(_category)) AnnounceTab();
        }

        /// <summary>
        /// Horizontal grid move that stays within the player's current row:
        /// column = index % perRow, row = index / perRow.
        /// Returns true iff the index actually changed.
        /// </summary>
        private bool MoveHorizontalInGrid(int direction, int total, int perRow)
        {
            // Worked example with perRow 4 and total 10: from index 9 the row spans 8..min(11, 9)
            // = 9, so Right is refused, while Left moves to 8. A short last row is never overrun.
            int rowStart = (_index / perRow) * perRow;
            int rowEnd = Math.Min(rowStart + perRow - 1, total - 1);
            int next = _index + direction;
            if (next < rowStart || next > rowEnd) return false;
            _index = next;
            Announce(includeHeader: false);
            return true;
        }

        private bool MoveVerticalInGrid(int direction, int total, int perRow)
        {
            // Worked example with perRow 4 and total 10 (rows 0-3, 4-7, 8-9): Down from 7 (row 1,
            // col 3) targets row 2 at 8..9 and clamps to 9; Down from 9 finds row 3 starting at 12
            // >= 10 and returns false; Up from row 0 returns false, which TickItems turns into an
            // escape to the next section.
            int currentRow = _index / perRow;
            int currentCol = _index % perRow;
            int targetRow = currentRow + direction;
            if (targetRow < 0) return false;
            int targetRowStart = targetRow * perRow;
            if (targetRowStart >= total) return false;
            int targetRowEnd = Math.Min(targetRowStart + perRow - 1, total - 1);
            int next = Math.Min(targetRowStart + currentCol, targetRowEnd);
            if (next == _index) return false;
            _index = next;
            Announce(includeHeader: false);
            return true;
        }

        private int GetItemsPerRow()
        {
            if (_controller == null || _itemsPerRowField == null) return 1;
            try
            {
                // A null field value counts as 1, and a non-int value throws and is caught, also
                // giving 1; zero or negative values are raised to 1.
                return Math.Max(1, (int)(_itemsPerRowField.GetValue(_controller) ?? 1));
            }
            catch { return 1; }
        }

        private static bool IsPhraseCategory(SharedSDKUtils.AvatarCustomizationType c)
        {
            return c == (SharedSDKUtils.AvatarCustomizationType)8     // CATCHPHRASE_INTRO
                || c == (SharedSDKUtils.AvatarCustomizationType)9;    // CATCHPHRASE_VICTORY
        }

        /// <summary>
        /// Walks _spawnedPhraseCustomizations in order and counts how many
        /// active entries share the first active item's Y position (within 1
        /// unit); that count is the column count. Returns at least 1 so the
        /// grid math never divides by zero.
        /// </summary>
        private int DetectPhraseColumns()
        {
            if (_controller == null || _spawnedPhraseCustomizationsField == null) return 1;
            try
            {
                // Assumes the spawned entries are in row-major order. Example: active entries at Y
                // 100, 100.4, 60 give 2 columns, because the third differs from the first by more
                // than 1 unit and ends the count.
                if (!(_spawnedPhraseCustomizationsField.GetValue(_controller) is IList spawned) || spawned.Count == 0) return 1;
                float firstY = float.NaN;
                int count = 0;
                foreach (var item in spawned)
                {
                    if (!(item is Component c) || c == null) continue;
                    // Inactive entries are skipped entirely, so hidden phrases neither start nor
                    // extend the first row.
                    if (!c.gameObject.activeInHierarchy) continue;
                    float y = c.transform.position.y;
                    if (float.IsNaN(firstY)) { firstY = y; count = 1; continue; }
                    // Stop at the first entry on another row; later entries are not examined even
                    // if they return to the first row's Y.
                    if (Math.Abs(y - firstY) > 1f) break;
                    count++;
                }
                return Math.Max(1, count);
            }
            catch { return 1; }
        }

        private void ActivateCurrent()
        {
            if (_controller == null) return;
            // The game's own selection path.
            _controller.SelectItemByIndex(_index, true);

            // Sync our index to whatever the game settled on.
            if (_selectedItemIndexField?.GetValue(_controller) is int n && n >= 0) _index = n;

            Announce(includeHeader: false);
        }

        private void CloseCategoryPanel()
        {
            // Collapse the category through the game's own SetState path.
            if (_controller == null) return;
            // Collapse goes through the game's own state change with the -1 "none" category. If
            // that triggers the patched SelectCategory or ResetFromClose, their postfixes
            // deactivate first, and DeactivateIfActive then returns early.
            _controller.SetState((SharedSDKUtils.AvatarCustomizationType)(-1));
            DeactivateIfActive();
        }

        private IList GetItems()
        {
            if (_controller == null || _currSortedItemDataField == null) return null;
            return _currSortedItemDataField.GetValue(_controller) as IList;
        }

        private int GetEquippedIndex()
        {
            if (_controller == null || _getEquippedIndexMethod == null) return 0;
            try
            {
                return (int)(_getEquippedIndexMethod.Invoke(_controller, null) ?? 0);
            }
            catch { return 0; }
        }

        private bool IsOwned(AvatarCustomizationData data)
        {
            if (_controller == null || _isOwnedMethod == null) return false;
            try
            {
                return (bool)(_isOwnedMethod.Invoke(_controller, new object[] { data }) ?? false);
            }
            catch { return false; }
        }

        private void Announce(bool includeHeader)
        {
            if (_controller == null) return;

            if (_section == Section.Back) { AnnounceBack(); return; }
            if (_section == Section.Tabs)
            {
                // Re-announcing the Tabs section moves the cursor back to the game's active tab,
                // discarding any unconfirmed Left/Right move.
                _tabIndex = GetActiveTabIndex();
                _router.Speech.Say($"{GetTabLabel(_tabIndex)}, {_tabIndex + 1} of 2", interrupt: true);
                return;
            }
            if (_section == Section.Colors) { AnnounceColor(includeHeader); return; }
            if (_section == Section.Slider) { AnnounceSlider(includeHeader); return; }

            var items = GetItems();
            if (items == null || items.Count == 0)
            {
                Log.Info($"AvatarCategory: {_category} has 0 items");
                return;
            }
            // The list can shrink between announcements; an out-of-range cursor resets to the
            // first item.
            if (_index < 0 || _index >= items.Count) _index = 0;

            var data = items[_index] as AvatarCustomizationData;
            var label = BuildItemLabel(data, _index, items.Count);
            // A null entry produces no speech rather than a partial line.
            if (string.IsNullOrEmpty(label)) return;

            var sectionName = GetItemsSectionName(_category);
            if (includeHeader)
            {
                Log.Info($"AvatarCategory enter: category={_category} section='{sectionName}' items={items.Count}");
                // The header interrupts current speech and the item line is queued behind it.
                _router.Speech.Say(sectionName, interrupt: true);
                _router.Speech.Say(label, interrupt: false);
            }
            else
            {
                _router.Speech.Say(label, interrupt: true);
            }
        }

        private static string GetItemsSectionName(SharedSDKUtils.AvatarCustomizationType type)
        {
            switch (type)
            {
                case (SharedSDKUtils.AvatarCustomizationType)8:   return "Intro";
                case (SharedSDKUtils.AvatarCustomizationType)9:   return "Victory";
                case (SharedSDKUtils.AvatarCustomizationType)10:  return "Intro";
                case (SharedSDKUtils.AvatarCustomizationType)12:  return "Victory";
                case (SharedSDKUtils.AvatarCustomizationType)0:   return "Face";
                case (SharedSDKUtils.AvatarCustomizationType)1:   return "Eyes";
                case (SharedSDKUtils.AvatarCustomizationType)2:   return "Hair";
                case (SharedSDKUtils.AvatarCustomizationType)16:  return "Glasses";
                case (SharedSDKUtils.AvatarCustomizationType)3:   return "Hats";
                case (SharedSDKUtils.AvatarCustomizationType)4:   return "Tops";
                case (SharedSDKUtils.AvatarCustomizationType)5:   return "Bottoms";
                case (SharedSDKUtils.AvatarCustomizationType)6:   return "Shoes";
                case (SharedSDKUtils.AvatarCustomizationType)7:   return "Pose";
                // Categories without a fixed label fall back to the enum's own name.
                default:                                          return type.ToString();
            }
        }

        /// <summary>
        /// Build the per-item line: name + state + position.
        /// Most categories: ID is a localization key and we read the localized
        /// display name from LocalizationManager, falling back to the raw ID.
        ///
        /// Face and Hair (categories 0 and 2) announce just the category and
        /// position — e.g. "Face 3" — instead of a name. IDs containing "none"
        /// are announced as "none".
        /// </summary>
        private string BuildItemLabel(AvatarCustomizationData data, int index, int total)
        {
            if (data == null) return null;
            string id = data.ID ?? string.Empty;

            string name;
            // This ordinal, case-sensitive test runs before the Face/Hair numbering, so a "none"
            // item is spoken as "none" in every category.
            if (id.Contains("none"))
            {
                name = "none";
            }
            else if (_category == (SharedSDKUtils.AvatarCustomizationType)0 // Face
                  || _category == (SharedSDKUtils.AvatarCustomizationType)2) // Hair
            {
                name = $"{_category} {index + 1}";
            }
            else
            {
                string loc = ResolveLoc(id);
                name = string.IsNullOrEmpty(loc) ? id : loc;
            }

            // The equipped index is fetched again for every label so a just-made selection is
            // reflected immediately.
            int equippedIndex = GetEquippedIndex();
            bool equipped = index == equippedIndex;
            bool owned = IsOwned(data);

            string state;
            // Precedence is equipped, then owned, then price; a non-owned item with zero cost is
            // spoken as "unavailable".
            if (equipped) state = "equipped";
            else if (owned) state = "owned";
            else if (data.Cost > 0) state = $"{data.Cost} {CurrencyName(data.currencyType)}";
            else state = "unavailable";

            return $"{name}, {state}, {index + 1} of {total}";
        }

        private static string ResolveLoc(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var lm = LocalizationManager.Instance;
            // A missing LocalizationManager yields null here, and the caller falls back to the raw
            // ID.
            string l = lm?.GetString(id);
            if (string.IsNullOrWhiteSpace(l)) return null;
            // Treat a "(Missing)" placeholder as unresolved so callers fall
            // back to the raw id.
            if (l.Contains("(Missing)")) return null;
            return l;
        }

        private static string CurrencyName(SharedLogicUtils.source.DataTypes.CurrencyType c)
        {
            switch (c)
            {
                case SharedLogicUtils.source.DataTypes.CurrencyType.PTCGGold:     return "coins";
                case SharedLogicUtils.source.DataTypes.CurrencyType.PTTRCrystals: return "crystals";
                default:                                                          return "currency";
            }
        }

        // Localization key for each category.
        private static string GetCategoryLocId(SharedSDKUtils.AvatarCustomizationType type)
        {
            switch (type)
            {
                case (SharedSDKUtils.AvatarCustomizationType)0:   return "avatar_face";
                case (SharedSDKUtils.AvatarCustomizationType)1:   return "avatar_eyes";
                case (SharedSDKUtils.AvatarCustomizationType)2:   return "avatar_hair";
                case (SharedSDKUtils.AvatarCustomizationType)3:   return "avatar_hats";
                case (SharedSDKUtils.AvatarCustomizationType)4:   return "avatar_tops";
                case (SharedSDKUtils.AvatarCustomizationType)5:   return "avatar_bottoms";
                case (SharedSDKUtils.AvatarCustomizationType)6:   return "avatar_shoes";
                case (SharedSDKUtils.AvatarCustomizationType)7:   return "avatar_poses";
                case (SharedSDKUtils.AvatarCustomizationType)8:   return "avatar_catchphrase"; // intro
                case (SharedSDKUtils.AvatarCustomizationType)9:   return "avatar_catchphrase"; // victory
                case (SharedSDKUtils.AvatarCustomizationType)10:  return "avatar_poses";
                case (SharedSDKUtils.AvatarCustomizationType)12:  return "avatar_poses";
                case (SharedSDKUtils.AvatarCustomizationType)16:  return "avatar_glasses";
                default:                                          return "avatar_face";
            }
        }

        /// <summary>Enter the Tabs section at the currently active tab and announce it.</summary>
        private void EnterTabsSection()
        {
            _section = Section.Tabs;
            _tabIndex = GetActiveTabIndex();
            Log.Info($"AvatarCategory: entering tabs section, tabIndex={_tabIndex}");
            AnnounceTab();
        }

        /// <summary>Enter the Colors strip section — anchors at the equipped swatch and announces.</summary>
        private void EnterColorsSection()
        {
            _section = Section.Colors;
            // When no swatch is on, the cursor starts at the first one.
            _colorIndex = GetEquippedColorIndex();
            Log.Info($"AvatarCategory: entering colors section, group='{_colorSectionName}' colorIndex={_colorIndex}/{_colorSwatches.Count}");
            AnnounceColor(includeHeader: true);
        }

        /// <summary>Speak the color swatch's position + equipped state. The swatch
        /// itself is just a colored Toggle with no display name, so we synthesize
        /// "Color 3, equipped, 3 of 5" or "Color 4, available, 4 of 5" from isOn.</summary>
        private void AnnounceColor(bool includeHeader)
        {
            if (_colorSwatches.Count == 0) return;
            // A stale index after rediscovery resets to the first swatch.
            if (_colorIndex < 0 || _colorIndex >= _colorSwatches.Count) _colorIndex = 0;
            var t = _colorSwatches[_colorIndex];
            if (t != null) t.Select();  // hover-highlight the colored swatch

            string label = BuildColorLabel(_colorIndex, _colorSwatches.Count);
            if (includeHeader && !string.IsNullOrEmpty(_colorSectionName))
            {
                _router.Speech.Say(_colorSectionName, interrupt: true);
                _router.Speech.Say(label, interrupt: false);
            }
            else
            {
                _router.Speech.Say(label, interrupt: true);
            }
        }

        private string BuildColorLabel(int index, int total)
        {
            var toggle = _colorSwatches[index];
            string state = (toggle != null && toggle.isOn) ? "equipped" : "available";
            // The swatches have no per-item display name, so we announce just
            // position + state; the strip name is spoken as the header.
            return $"Color {index + 1}, {state}, {index + 1} of {total}";
        }

        /// <summary>Turn on the swatch at our current colorIndex. The swatch
        /// Toggle's own onValueChanged subscribers recolor the avatar.</summary>
        private void ActivateColor()
        {
            // Bounds are checked here because the swatch list may have been rebuilt since the
            // cursor moved.
            if (_colorIndex < 0 || _colorIndex >= _colorSwatches.Count) return;
            var t = _colorSwatches[_colorIndex];
            if (t == null) return;
            // Only turns the swatch on; a swatch that is already on is not rewritten, and the
            // state is re-spoken either way.
            if (!t.isOn) t.isOn = true;
            AnnounceColor(includeHeader: false);
        }
    }
}
