/*
 * Gives keyboard and speech navigation to the card dex screen by hooking the screen controller's
 * activate and deactivate methods with Harmony postfixes, so this navigator is pushed onto the
 * ScreenManager when the screen opens and removed when it closes. While it is active, Reset reads
 * the current frame's key presses and routes them to an ordered list of sections: floating nav
 * buttons, controls above the set carousel, the carousel, controls below it, and the card gallery.
 * When the series menu or the sorting overlay is open, that overlay takes all input instead. A
 * state snapshot of series, set, classification and visible card count is compared on each Reset,
 * and the sections are rebuilt when it changes. While the tutorial runs, only the element the
 * tutorial focuses is navigable, and a coroutine holds back the first announcement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using TPCI.Rainier.CardDex;
using SharedLogicUtils.source.CardDex;
using Accessibility;
using Accessibility.MessageReader;
using Localization2;

namespace Accessibility2
{
    /// <summary>
    /// Patches HUBCardDexScreenController.Activate to discover the set/series carousel,
    /// series selector, collection gallery, and classification toggles, and report
    /// focus transitions to Speech.
    /// </summary>
    internal sealed partial class CardDexNavigator : INamedTarget
    {
        /// <summary>
        /// Grid is normal section navigation. Series and Sorting are set while the series menu or
        /// the sorting overlay is open, so Reset can tell the first call in each overlay (which
        /// builds and announces it) from later calls, and can return to Grid once the overlay
        /// closes.
        /// </summary>
        enum NavigationMode
        {
            Grid,
            Series,
            Sorting
        }

        private readonly ScreenManager screenManager;
        private readonly List<IGridNavigator> sections = new List<IGridNavigator>();

        /// <summary>
        /// The Harmony postfixes are static and reach the navigator only through this field. Each
        /// constructor call overwrites it, so the most recently built navigator receives the
        /// patches.
        /// </summary>
        private static CardDexNavigator instance;
        private HUBCardDexScreenController controller;
        private bool isActive;
        private NavigationMode mode = NavigationMode.Grid;
        private CollectionSetCarousel setCarousel;
        private CardDexSeriesSelector seriesSelector;
        private HUBCollectionsScreenController collectionsController;
        private CardCollectionGalleryView galleryView;
        private TPCI.Localization.LocText seriesTitleText;
        private Button headerButton;
        private Button actionButton;
        private Selectable classificationToggle;
        /// <summary>
        /// Index into sections; -1 means none is chosen. A rebuild can shrink the list, so code
        /// that reads it checks it against sections.Count.
        /// </summary>
        private int sectionIndex = -1;
        private GridNavigator navButtonsSection;
        private GridNavigator upperSection;
        /// <summary>
        /// Positions of the plain selectable sections above and below the carousel, or -1 when
        /// absent. Reset handles Enter and Space itself only for these two.
        /// </summary>
        private int upperSectionIndex = -1;
        private int lowerSectionIndex = -1;
        private GridNavigator lowerSection;
        /// <summary>
        /// Position of the card gallery section, or -1 when absent. GetDefaultSectionIndex prefers
        /// it.
        /// </summary>
        private int gallerySectionIndex = -1;
        /// <summary>
        /// Filled when the series menu opens. seriesIndex is the spoken cursor into this list.
        /// </summary>
        private List<CardDexSeriesObjectsData> seriesItems = new List<CardDexSeriesObjectsData>();
        private int seriesIndex;
        /// <summary>
        /// Captured in Enter and compared in Focus to decide between a full announcement and a
        /// plain refocus, and to restore the gallery position.
        /// </summary>
        private string savedLayoutSignature = string.Empty;
        private int savedGalleryIndex = -1;
        /// <summary>
        /// Last result of GetStateSnapshot. Reset rebuilds the sections whenever the current
        /// snapshot differs from it.
        /// </summary>
        private string lastSnapshot = string.Empty;
        /// <summary>
        /// Built fresh each time the sorting overlay is entered, so its items match the overlay's
        /// current controls.
        /// </summary>
        GridNavigator sortingSection;
        /// <summary>
        /// The first AnnounceCurrentSection speaks the screen title instead of the section. Nothing
        /// in this class sets this flag back to false.
        /// </summary>
        bool hasAnnouncedTitle = false;
        public string Name => StringTable.jz();
        /// <summary>
        /// The tutorial element last given its own section. OnFocusedElementChanged uses it to
        /// ignore repeat events for the same element.
        /// </summary>
        Selectable ftueFocusedElement;
        /// <summary>
        /// Guards the event subscription so the handler is added only once.
        /// </summary>
        bool subscribedToFocus;
        /// <summary>
        /// Handle of the running WaitForFtue coroutine, or null, so it can be stopped before
        /// another starts.
        /// </summary>
        Coroutine ftueWaitRoutine;

        /// <summary>
        /// Registers the new object as the static instance used by the patches.
        /// </summary>
        public CardDexNavigator(ScreenManager w)
        {
            screenManager = w;
            instance = this;
        }

        /// <summary>
        /// The navigator built here is kept only through the static instance. If the activate
        /// method is not found, an error is logged and nothing is patched, not even deactivate. The
        /// deactivate patch is optional, so a missing deactivate method still leaves activation
        /// working.
        /// </summary>
        public static void ApplyPatches(Harmony harmony, ScreenManager speech)
        {
            new CardDexNavigator(speech);

            var method = AccessTools.Method(typeof(HUBCardDexScreenController), StringTable.dh());
            if (method == null)
            {
                FileLogger.LogError(StringTable.KA());
                return;
            }

            harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(CardDexNavigator), StringTable.IA())));
            var deactivateMethod = AccessTools.Method(typeof(HUBCardDexScreenController), StringTable.Jy());
            if (deactivateMethod != null)
            {
                harmony.Patch(deactivateMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(CardDexNavigator), StringTable.Dq())));
            }

            FileLogger.Log(StringTable.Ka());
        }

        /// <summary>
        /// Runs after the controller's own method. References are re-read on every activation
        /// because the controller object may differ from the last one. The navigator is pushed only
        /// when it was inactive, so repeated activations do not stack duplicate entries.
        /// </summary>
        static void Activate_Postfix(HUBCardDexScreenController __instance)
        {
            if (instance == null)
            {
                return;
            }

            instance.controller = __instance;
            instance.CacheControllerReferences();

            if (!instance.isActive)
            {
                instance.isActive = true;
                instance.screenManager.Push(instance);
            }
        }

        /// <summary>
        /// Ignores deactivation of any controller other than the one cached. Clearing controller
        /// makes Reset and GetDescription take their null-controller paths afterwards.
        /// </summary>
        static void Deactivate_Postfix(HUBCardDexScreenController __instance)
        {
            if (instance == null || instance.controller != __instance)
            {
                return;
            }

            if (!instance.isActive)
            {
                return;
            }

            instance.isActive = false;
            instance.screenManager.Remove(instance);
            instance.controller = null;
        }

        /// <summary>
        /// Reads the controller's fields by reflection. A missing field leaves its reference null.
        /// The lookups are chained, so without the collections controller the gallery view and
        /// classification toggle are null too. The toggle is the first Selectable under the
        /// scroller component, inactive ones included.
        /// </summary>
        void CacheControllerReferences()
        {
            if (controller == null)
            {
                return;
            }

            setCarousel = GetFieldValue<CollectionSetCarousel>(controller, StringTable.KB());
            seriesSelector = GetFieldValue<CardDexSeriesSelector>(controller, StringTable.Kb());
            seriesTitleText = GetFieldValue<TPCI.Localization.LocText>(controller, StringTable.KC());
            headerButton = GetFieldValue<Button>(controller, StringTable.Kc());
            actionButton = GetFieldValue<Button>(controller, StringTable.KD());
            collectionsController = GetFieldValue<HUBCollectionsScreenController>(controller, StringTable.Kd());
            galleryView = collectionsController != null ? GetFieldValue<CardCollectionGalleryView>(collectionsController, StringTable.KE()) : null;
            var scroller = collectionsController != null ? GetFieldValue<Component>(collectionsController, StringTable.Ke()) : null;
            classificationToggle = scroller != null ? scroller.GetComponentInChildren<UnityEngine.UI.Selectable>(true) : null;
        }

        /// <summary>
        /// If the tutorial is running and has a live focused element, only that element is offered.
        /// Otherwise the sections are built and the cursor starts on the gallery, or on the last
        /// section. During the tutorial the announcement is left to the WaitForFtue coroutine.
        /// </summary>
        public void Activate()
        {
            SubscribeToFocusChanges();
            if (FtueState.FtueIsRunning)
            {
                var f = FtueState.FocusedElement;
                if (f != null && f.isActiveAndEnabled)
                {
                    FocusFtueElement();
                    return;
                }
            }

            BuildSections();
            if (sections.Count == 0)
            {
                return;
            }
            sectionIndex = GetDefaultSectionIndex();
            sections[sectionIndex].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                StartFtueWait();
                return;
            }
            AnnounceCurrentSection();
        }

        /// <summary>
        /// Mode is forced back to Grid. Sections are rebuilt, and the previous section index is
        /// kept when it is still in range.
        /// </summary>
        public void Focus()
        {
            mode = NavigationMode.Grid;
            if (FtueState.FtueIsRunning)
            {
                var f = FtueState.FocusedElement;
                if (f != null && f.isActiveAndEnabled)
                {
                    FocusFtueElement();
                    return;
                }
            }

            BuildSections();
            if (sections.Count == 0)
            {
                return;
            }
            if (sectionIndex < 0 || sectionIndex >= sections.Count)
            {
                sectionIndex = GetDefaultSectionIndex();
            }

            sections[sectionIndex].MoveHorizontal(false, true);
            if (FtueState.FtueIsRunning)
            {
                StartFtueWait();
                return;
            }

            // Restores the gallery item recorded in Enter, but only when the current section is
            // the gallery navigator.
            if (savedGalleryIndex >= 0 && sectionIndex >= 0 && sectionIndex < sections.Count && sections[sectionIndex] is CardGalleryNavigator gallerySection)
            {
                gallerySection.SetSelectedIndex(savedGalleryIndex);
            }

            // The signature lists each section's item count, so adding or removing any item (for
            // example a gallery going from 40 to 41 cards) triggers a full announcement. When
            // nothing changed, only RefocusCurrentSection runs.
            if (GetLayoutSignature() != savedLayoutSignature)
            {
                AnnounceCurrentSection();
            }
            else
            {
                RefocusCurrentSection();
            }
        }

        /// <summary>
        /// Stops any pending tutorial announcement and records the layout and the current section's
        /// item index for the next Focus. The index is -1 when there is no valid section.
        /// </summary>
        public void Enter()
        {
            StopFtueWait();
            savedLayoutSignature = GetLayoutSignature();
            savedGalleryIndex = sections.Count > 0 && sectionIndex >= 0 && sectionIndex < sections.Count ? sections[sectionIndex].Index : -1;
        }

        void RefocusCurrentSection()
        {
            sections[sectionIndex].MoveVertical(false, true);
        }

        /// <summary>
        /// Does nothing when there are no sections, so sectionIndex is never used on an empty list
        /// here.
        /// </summary>
        public void Exit()
        {
            if (sections.Count == 0)
            {
                return;
            }
            screenManager.Speech.A(BuildScreenTitle(), true);
            sections[sectionIndex].MoveVertical(true, false);
        }

        /// <summary>
        /// Builds a debug description from the mode, section index, current item index and state
        /// snapshot. Without a controller it returns a fixed string.
        /// </summary>
        public string GetDescription()
        {
            if (controller == null)
            {
                return StringTable.KF();
            }

            var currentGalleryIndex = sections.Count > 0 && sectionIndex >= 0 ? sections[sectionIndex].Index : -1;
            return string.Format(StringTable.Kf(), mode, sectionIndex, currentGalleryIndex, GetStateSnapshot());
        }

        /// <summary>
        /// Checks run in a fixed order, and each one can end the call. A missing controller makes
        /// the navigator remove itself. An unfocused application ignores input. An open series menu
        /// or sorting overlay takes over. Leaving an overlay mode re-announces the current section.
        /// A changed snapshot rebuilds the sections. Only after all of these are keys handled.
        /// </summary>
        public void Reset()
        {
            if (controller == null)
            {
                isActive = false;
                screenManager.Remove(this);
                return;
            }

            if (!UnityEngine.Application.isFocused)
            {
                return;
            }

            if (IsSeriesMenuOpen())
            {
                HandleSeriesMenu();
                return;
            }

            if (IsSortingOverlayOpen())
            {
                HandleSortingOverlay();
                return;
            }
            if (mode != NavigationMode.Grid)
            {
                mode = NavigationMode.Grid;
                if (sections.Count > 0 && sectionIndex >= 0 && sectionIndex < sections.Count)
                {
                    sections[sectionIndex].MoveVertical(true, true);
                }
            }

            // The snapshot check is skipped during the tutorial, so the single tutorial section is
            // not replaced by a full rebuild. FocusFtueElement empties lastSnapshot, so the first
            // call after the tutorial ends always rebuilds.
            if (!FtueState.FtueIsRunning)
            {
                var currentSnapshot = GetStateSnapshot();
                if (currentSnapshot != lastSnapshot)
                {
                    lastSnapshot = currentSnapshot;
                    RebuildSections();
                    return;
                }
            }

            if (sections.Count == 0)
            {
                return;
            }

            // Assumes sectionIndex is valid whenever sections is non-empty. Every path that fills
            // sections also sets the index.
            var currentSection = sections[sectionIndex];
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace))
            {
                GoBack();
                return;
            }

            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab))
            {
                var shift = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift);
                if (sections.Count > 1)
                {
                    // Wraps in both directions. With 4 sections, Shift+Tab from 0 gives (0 - 1 +
                    // 4) % 4 = 3, and Tab from 3 gives (3 + 1 + 4) % 4 = 0. With one section, Tab
                    // is consumed and nothing moves.
                    sectionIndex = (sectionIndex + (shift ? -1 : 1) + sections.Count) % sections.Count;
                    sections[sectionIndex].MoveHorizontal(true, true);
                }
                return;
            }

            // Up leaves a section only from its top row, landing in the previous section at the
            // same column. In the first section the key falls through to ResetPosition.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow) && sectionIndex > 0 && currentSection.IsAtTopRow)
            {
                var column = currentSection.CurrentColumn;
                sectionIndex--;
                sections[sectionIndex].MoveToColumn(column, true, true);
                return;
            }

            // Down leaves a section only from its bottom row, into the next one, passing along the
            // current column. In the last section the key falls through to ResetPosition.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow) && sectionIndex < sections.Count - 1 && currentSection.IsAtBottomRow)
            {
                var column = currentSection.CurrentColumn;
                sectionIndex++;
                sections[sectionIndex].MoveToRow(column, true, true);
                return;
            }

            // Enter, Space and keypad Enter are acted on here only in the two plain sections.
            // Every other key and section falls through to ResetPosition.
            if ((sectionIndex == upperSectionIndex || sectionIndex == lowerSectionIndex) && (
                UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return)
                || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter)
                || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Space)))
            {
                ActivateSectionItem(currentSection);
                return;
            }

            currentSection.ResetPosition();
        }

        /// <summary>
        /// In the upper section, any item toggles the series menu. Otherwise the action button is
        /// clicked, or the classification toggle switches the classification. When a classification
        /// toggle exists, any other item opens the sorting overlay, so the generic Toggle and
        /// Button handling below runs only when no classification toggle was found. Exceptions are
        /// logged so input handling continues.
        /// </summary>
        void ActivateSectionItem(IGridNavigator section)
        {
            try
            {
                if (sectionIndex == upperSectionIndex)
                {
                    seriesSelector?.ToggleSelectionMenu();
                    return;
                }

                var current = (section as GridNavigator)?.Current;
                if (current == null)
                {
                    return;
                }
                if (current == actionButton)
                {
                    actionButton.onClick?.Invoke();
                    return;
                }

                if (classificationToggle != null && current == classificationToggle)
                {
                    collectionsController?.ToggleClassificationAndRefreshDisplay();
                    return;
                }

                if (classificationToggle != null)
                {
                    galleryView?.ToggleLandscapeSortingOverlay();
                    return;
                }

                if (current is Toggle toggle)
                {
                    toggle.isOn = !toggle.isOn;
                }
                else if (current is Button button)
                {
                    button.onClick?.Invoke();
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError(StringTable.KG() + ex.Message);
            }
        }

        /// <summary>
        /// The first call speaks the screen title and moves into the section with
        /// MoveHorizontal(true, false). Later calls use MoveVertical(true, true).
        /// </summary>
        void AnnounceCurrentSection()
        {
            if (sections.Count == 0)
            {
                return;
            }

            if (!hasAnnouncedTitle)
            {
                screenManager.Speech.A(BuildScreenTitle(), true);
                sections[sectionIndex].MoveHorizontal(true, false);
                hasAnnouncedTitle = true;
                return;
            }

            sections[sectionIndex].MoveVertical(true, true);
        }

        /// <summary>
        /// Item counts per section joined by a separator. Focus compares this against the value
        /// saved in Enter.
        /// </summary>
        string GetLayoutSignature()
        {
            return string.Join(StringTable.hQ(), sections.Select(group => group.Count));
        }

        /// <summary>
        /// Rebuilds every section from scratch and resets all section indices. With no controller,
        /// it still refreshes lastSnapshot so Reset does not rebuild again on the next call.
        /// </summary>
        void BuildSections()
        {
            sections.Clear();
            upperSectionIndex = lowerSectionIndex = gallerySectionIndex = -1;
            navButtonsSection = upperSection = lowerSection = null;
            if (controller == null)
            {
                lastSnapshot = GetStateSnapshot();
                return;
            }

            var hierarchyItems = new HashSet<Selectable>();
            var floatingButtons = new List<Selectable>();
            var topController = UnityEngine.Object.FindAnyObjectByType<HUBTopController_L>();
            if (topController != null)
            {
                var navGroups = GetFieldValue<List<PersistentNavButtonGroup>>(topController, StringTable.aS());
                if (navGroups != null)
                {
                    foreach (var group in navGroups)
                    {
                        // Only buttons that are active, enabled and interactable are kept. Groups
                        // without a readable button are skipped.
                        var button = group != null ? GetFieldValue<Button>(group, StringTable.Kg()) : null;
                        if (button != null && button.isActiveAndEnabled && button.IsInteractable())
                        {
                            floatingButtons.Add(button);
                        }
                    }
                }

                var escButtonTransform = GetFieldValue<Transform>(topController, StringTable.KH());
                var escButton = escButtonTransform != null ? escButtonTransform.GetComponent<Button>() : null;
                if (escButton != null && escButton.isActiveAndEnabled && escButton.IsInteractable())
                {
                    floatingButtons.Add(escButton);
                }
            }

            if (floatingButtons.Count > 0)
            {
                // Sorted top to bottom, then left to right. The buttons are added to
                // hierarchyItems so CollectRemainingSelectables skips them.
                var orderedButtons = floatingButtons.OrderBy(button => GetSortKey(button.transform)).ToList();
                foreach (var button in orderedButtons)
                {
                    hierarchyItems.Add(button);
                }
                navButtonsSection = AddSection(orderedButtons, SelectableLabelResolver.GetNavGroupLabel, null);
            }

            // NaN when there is no carousel. The comparison below is then never true, so every
            // remaining control goes to the section below the carousel.
            var carouselY = setCarousel != null ? setCarousel.transform.position.y : float.NaN;
            var remainingItems = CollectRemainingSelectables(hierarchyItems);
            var aboveCarousel = new List<Selectable>();
            var belowCarousel = new List<Selectable>();
            foreach (var item in remainingItems)
            {
                if (!float.IsNaN(carouselY) && item.transform.position.y > carouselY)
                {
                    aboveCarousel.Add(item);
                }
                else
                {
                    belowCarousel.Add(item);
                }
            }

            if (aboveCarousel.Count > 0)
            {
                var ordered = aboveCarousel.OrderBy(item => GetSortKey(item.transform)).ToList();
                // Each index is recorded right after its AddSection, while sections.Count - 1
                // still points at the section just added.
                upperSection = AddSection(ordered, GetLabel, StringTable.Kh());
                upperSectionIndex = sections.Count - 1;
            }

            if (setCarousel != null)
            {
                // The carousel navigator receives GetClassification as a callback, so it reads the
                // classification current at each use.
                sections.Add(new CardSetCarouselNavigator(screenManager.Speech, setCarousel, GetClassification));
                FileLogger.Log(string.Format(StringTable.KI(), sections.Count));
            }

            if (belowCarousel.Count > 0)
            {
                var ordered = belowCarousel.OrderBy(item => GetSortKey(item.transform)).ToList();
                lowerSection = AddSection(ordered, GetLabel, StringTable.Ki());
                lowerSectionIndex = sections.Count - 1;
            }

            if (galleryView != null)
            {
                // The gallery navigator calls OpenCardOverlay to open a card. Its index is
                // recorded so it becomes the default focus.
                sections.Add(new CardGalleryNavigator(screenManager.Speech, galleryView, OpenCardOverlay));
                gallerySectionIndex = sections.Count - 1;
                FileLogger.Log(string.Format(StringTable.KJ(), sections.Count));
            }

            // Recorded last, so the next Reset sees no change and does not rebuild what was just
            // built.
            lastSnapshot = GetStateSnapshot();
        }

        /// <summary>
        /// visited starts with the nav buttons so they are not collected twice. The header button,
        /// action button and classification toggle are tried first so they are collected even if
        /// they are not active children of the two roots. Controls under the carousel, gallery,
        /// series selector or sorting overlay are left out because those areas have their own
        /// navigators or modes. Callers sort the result by position, so collection order only
        /// affects duplicate removal.
        /// </summary>
        private List<Selectable> CollectRemainingSelectables(HashSet<Selectable> hierarchyItems)
        {
            var collected = new List<Selectable>();
            var visited = new HashSet<Selectable>(hierarchyItems);
            var carouselRoot = setCarousel != null ? setCarousel.transform : null;
            var galleryRoot = GetGalleryRoot();
            var filterRoot = seriesSelector != null ? seriesSelector.transform : null;
            var sortingRoot = galleryView != null && galleryView.SortingOverlay != null ? galleryView.SortingOverlay.transform : null;
            TryCollect(headerButton, visited, collected, carouselRoot, galleryRoot, filterRoot, sortingRoot);
            TryCollect(actionButton, visited, collected, carouselRoot, galleryRoot, filterRoot, sortingRoot);
            TryCollect(classificationToggle, visited, collected, carouselRoot, galleryRoot, filterRoot, sortingRoot);

            foreach (var root in new Component[] { controller, collectionsController })
            {
                if (root == null)
                {
                    continue;
                }

                // The false argument limits the search to active objects.
                foreach (var selectable in root.GetComponentsInChildren<Selectable>(false))
                {
                    TryCollect(selectable, visited, collected, carouselRoot, galleryRoot, filterRoot, sortingRoot);
                }
            }

            return collected;
        }

        /// <summary>
        /// Returns the transform of a component read from a field of the gallery view. TryCollect
        /// uses it to exclude gallery controls. Returns null when the gallery view or the field is
        /// missing.
        /// </summary>
        private Transform GetGalleryRoot()
        {
            if (galleryView == null)
            {
                return null;
            }

            var view = GetFieldValue<Component>(galleryView, StringTable.IP());
            return view != null ? view.transform : null;
        }

        /// <summary>
        /// Prefers the gallery, then the last section. Returns 0 for an empty list, so callers
        /// check Count before indexing.
        /// </summary>
        int GetDefaultSectionIndex()
        {
            if (gallerySectionIndex >= 0 && gallerySectionIndex < sections.Count)
            {
                return gallerySectionIndex;
            }

            return sections.Count > 0 ? sections.Count - 1 : 0;
        }

        /// <summary>
        /// Falls back to Standard when there is no collections controller.
        /// </summary>
        CardDexClassification GetClassification()
        {
            return collectionsController != null ? collectionsController.GetCardDexClassification() : CardDexClassification.Standard;
        }

        /// <summary>
        /// Joins the loaded series and set IDs, the classification and the number of visible cards
        /// into one string. Any change to one of them makes Reset rebuild. If the visible-card
        /// field is missing, not a collection, or throws, the count stays 0. Without a controller a
        /// fixed string is returned.
        /// </summary>
        string GetStateSnapshot()
        {
            if (controller == null)
            {
                return StringTable.K();
            }

            var series = HUBCardDexScreenController.LoadedSeriesId ?? StringTable.R();
            var set = HUBCardDexScreenController.LoadedSetId ?? StringTable.R();
            var classification = GetClassification().ToString();
            var visibleCount = 0;
            try
            {
                var visibleCards = galleryView != null ? GetFieldValue<object>(galleryView, StringTable.Io()) as System.Collections.ICollection : null;
                if (visibleCards != null)
                {
                    visibleCount = visibleCards.Count;
                }
            }
            catch
            {
            }

            return string.Format(StringTable.Kj(), series, set, classification, visibleCount);
        }

        /// <summary>
        /// Keeps the previous section when possible, clamped to the new range. With the cursor on
        /// section 4 and only 3 sections after the rebuild, it moves to 2. An index of -1 goes to
        /// the default section.
        /// </summary>
        void RebuildSections()
        {
            var previousSection = sectionIndex;
            BuildSections();
            if (sections.Count == 0)
            {
                sectionIndex = -1;
                return;
            }

            sectionIndex = Mathf.Clamp(previousSection < 0 ? GetDefaultSectionIndex() : previousSection, 0, sections.Count - 1);
            sections[sectionIndex].MoveVertical(false, true);
        }

        /// <summary>
        /// The gallery view is assigned as the overlay's adjacent provider before Setup is called
        /// with the card. When the overlay manager, overlay or gallery is missing, nothing opens.
        /// Exceptions are logged.
        /// </summary>
        void OpenCardOverlay(ArchetypeDBCards card)
        {
            try
            {
                var manager = ManagerSingleton<OverlayManager>.instance;
                var overlay = manager != null ? manager.cardDexPurchaseCardOverlay : null;
                if (overlay != null && galleryView != null)
                {
                    overlay.SetAdjacentProvider(galleryView);
                    overlay.Setup(card);
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError(StringTable.KK() + ex.Message);
            }
        }

        /// <summary>
        /// Reads the selector's open flag by reflection. The menu counts as open only for a boxed
        /// true. A null, a non-bool value or an exception counts as closed.
        /// </summary>
        bool IsSeriesMenuOpen()
        {
            try
            {
                var isOpen = seriesSelector != null ? GetFieldValue<object>(seriesSelector, StringTable.Kk()) : null;
                return isOpen is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first call after the menu opens loads the series, puts the cursor on the loaded
        /// series and announces it. Later calls only handle keys.
        /// </summary>
        void HandleSeriesMenu()
        {
            if (mode != NavigationMode.Series)
            {
                mode = NavigationMode.Series;
                seriesItems = LoadSeriesItems();
                seriesIndex = FindLoadedSeriesIndex();
                screenManager.Speech.A(StringTable.Kh(), true);
                AnnounceSeriesItem(false);
            }

            // Escape or Backspace asks the selector to close. The mode stays Series until a later
            // Reset finds the menu closed and switches back to Grid.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Backspace))
            {
                seriesSelector?.CloseSeriesOverlay();
                return;
            }

            // Up and Down stop at the ends without wrapping. At an end, the key is consumed
            // without speaking.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow))
            {
                if (seriesIndex < seriesItems.Count - 1)
                {
                    seriesIndex++;
                    AnnounceSeriesItem(true);
                }
                return;
            }

            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow))
            {
                if (seriesIndex > 0)
                {
                    seriesIndex--;
                    AnnounceSeriesItem(true);
                }
                return;
            }

            // Enter passes the item's progress and ID to its own selection callback. Space is not
            // handled in this menu.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))
            {
                if (seriesIndex >= 0 && seriesIndex < seriesItems.Count)
                {
                    var item = seriesItems[seriesIndex];
                    try
                    {
                        item.onSelectSeries?.Invoke(item.seriesProgress, item.seriesId);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogError(StringTable.KL() + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the selector's list by reflection and takes one property from each element.
        /// Elements without a CardDexSeriesObjectsData value are skipped. Returns an empty list if
        /// the field is missing or not enumerable.
        /// </summary>
        List<CardDexSeriesObjectsData> LoadSeriesItems()
        {
            var raw = seriesSelector != null ? GetFieldValue<object>(seriesSelector, StringTable.Kl()) : null;
            var typed = new List<CardDexSeriesObjectsData>();
            if (raw is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    var data = item?.GetType().GetProperty(StringTable.KM())?.GetValue(item) as CardDexSeriesObjectsData;
                    if (data != null)
                    {
                        typed.Add(data);
                    }
                }
            }
            return typed;
        }

        /// <summary>
        /// Returns 0 when the loaded series is not in the list, and also when the list is empty.
        /// AnnounceSeriesItem then returns without speaking.
        /// </summary>
        int FindLoadedSeriesIndex()
        {
            var loaded = HUBCardDexScreenController.LoadedSeriesId;
            for (var index = 0; index < seriesItems.Count; index++)
            {
                if (seriesItems[index].seriesId == loaded)
                {
                    return index;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the label from a localization key made of a prefix and the lowercased series ID,
        /// then falls back to the raw ID, then to a generic label. Card progress for the current
        /// classification is added when present; errors reading it are ignored. The spoken position
        /// passes seriesIndex + 1 and the count, so the third of seven items gives 3 and 7.
        /// </summary>
        void AnnounceSeriesItem(bool announce)
        {
            if (seriesIndex < 0 || seriesIndex >= seriesItems.Count)
            {
                return;
            }

            var active = seriesItems[seriesIndex];
            var seriesLabel = CardTextFormatter.LocalizeOrNull(StringTable.e() + (active.seriesId ?? StringTable.R()).ToLowerInvariant()) ?? active.seriesId ?? StringTable.Kh();
            var parts = new List<string> { seriesLabel };
            try
            {
                if (active.seriesProgress != null && active.seriesProgress.SeriesProgress != null &&
                    active.seriesProgress.SeriesProgress.TryGetValue(GetClassification(), out var progress) && progress != null)
                {
                    parts.Add(string.Format(StringTable.Il(), progress.CardProgress, progress.CardTotal));
                }
            }
            catch
            {
            }

            if (active.seriesId == HUBCardDexScreenController.LoadedSeriesId)
            {
                parts.Add(StringTable.Km());
            }

            parts.Add(string.Format(StringTable.bE(), seriesIndex + 1, seriesItems.Count));
            screenManager.Speech.A(string.Join(StringTable.d(), parts), announce);
        }

        /// <summary>
        /// Uses activeSelf of a GameObject read by reflection. A missing field or an exception
        /// counts as closed.
        /// </summary>
        bool IsSortingOverlayOpen()
        {
            try
            {
                var overlay = galleryView != null ? GetFieldValue<GameObject>(galleryView, StringTable.KN()) : null;
                return overlay != null && overlay.activeSelf;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the navigator when the mode is entered, or when none exists yet. It holds the
        /// overlay's active Buttons and Toggles sorted by position, uses vertical navigation, and
        /// lets Tab move within it. Back closes the overlay. Every call then passes input to its
        /// ResetPosition.
        /// </summary>
        void HandleSortingOverlay()
        {
            if (mode != NavigationMode.Sorting || sortingSection == null)
            {
                mode = NavigationMode.Sorting;
                var sortingOverlay = galleryView != null ? galleryView.SortingOverlay : null;
                var selectables = sortingOverlay != null
                    ? sortingOverlay.GetComponentsInChildren<Selectable>(false).Where(item => (item is Button || item is Toggle) && item.isActiveAndEnabled).OrderBy(item => GetSortKey(item.transform)).ToList()
                    : new List<Selectable>();
                sortingSection = new GridNavigator(screenManager.Speech) { AllowTab = true };
                sortingSection.SetItems(selectables, null);
                sortingSection.UseVerticalNavigation();
                sortingSection.OnBack = CloseSortingOverlay;
                screenManager.Speech.A(StringTable.Kn(), true);
                sortingSection.MoveHorizontal(true, false);
            }

            sortingSection.ResetPosition();
        }

        /// <summary>
        /// Joins the screen name, the series label and the set label. The series label comes from
        /// localization, with the on-screen title text as a fallback. Blank labels are left out.
        /// </summary>
        string BuildScreenTitle()
        {
            var parts = new List<string> { Name };
            var seriesLabel = CardTextFormatter.LocalizeOrNull(StringTable.e() + (HUBCardDexScreenController.LoadedSeriesId ?? StringTable.R()).ToLowerInvariant());
            if (string.IsNullOrWhiteSpace(seriesLabel) && seriesTitleText != null)
            {
                seriesLabel = GetLocTextValue(seriesTitleText);
            }

            if (!string.IsNullOrWhiteSpace(seriesLabel))
            {
                parts.Add(seriesLabel);
            }

            var setLabel = CardTextFormatter.LocalizeOrNull(StringTable.e() + (HUBCardDexScreenController.LoadedSetId ?? StringTable.R()).ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(setLabel))
            {
                parts.Add(setLabel);
            }

            return string.Join(StringTable.d(), parts);
        }

        /// <summary>
        /// Label resolver for the upper and lower sections. The checks run in order, so the action
        /// button keeps its fixed label wherever it sits. Anything else not matched here is
        /// described by GridNavigator.
        /// </summary>
        string GetLabel(Selectable selectable)
        {
            if (selectable == actionButton)
            {
                return StringTable.KO();
            }

            if (upperSection != null && upperSection.Items.Contains(selectable))
            {
                // Prefer the series title text, falling back to the localized series name,
                // then to a generic label.
                var seriesLabel = seriesTitleText != null ? GetLocTextValue(seriesTitleText) : null;
                if (string.IsNullOrWhiteSpace(seriesLabel))
                {
                    seriesLabel = CardTextFormatter.LocalizeOrNull(StringTable.e() + (HUBCardDexScreenController.LoadedSeriesId ?? StringTable.R()).ToLowerInvariant());
                }

                return !string.IsNullOrWhiteSpace(seriesLabel) ? StringTable.Ko() + seriesLabel : StringTable.Kh();
            }

            // Uses the toggle's own text, or a fixed label when that is blank, and appends a
            // suffix when the toggle is not interactable.
            if (selectable == classificationToggle)
            {
                var labelText = a(selectable);
                var suffix = string.IsNullOrWhiteSpace(labelText) ? StringTable.KP() : labelText;
                if (!selectable.interactable)
                {
                    suffix += StringTable.DV();
                }

                return suffix;
            }

            return GridNavigator.DescribeSelectable(selectable);
        }

        /// <summary>
        /// Tab is disabled inside these sections so Reset can use it to switch sections. Back
        /// dismisses the menu. At most 20 item names are logged per section.
        /// </summary>
        private GridNavigator AddSection(List<Selectable> items, GridNavigator.LabelResolver resolver = null, string groupName = null)
        {
            var section = new GridNavigator(screenManager.Speech) { AllowTab = false, GroupName = groupName };
            section.SetItems(items, resolver);
            section.OnBack = GoBack;
            sections.Add(section);
            var labels = string.Join(StringTable.d(), items.Take(20).Select(item => item != null ? item.gameObject.name : StringTable.Mz()));
            FileLogger.Log(string.Format(StringTable.Kp(), sections.Count, groupName ?? StringTable.KQ(), items.Count, labels));
            return section;
        }

        /// <summary>
        /// Returns the trimmed current text, or a fixed fallback string when the text or its value
        /// is empty.
        /// </summary>
        private static string GetLocTextValue(TPCI.Localization.LocText text)
        {
            if (text == null)
            {
                return StringTable.R();
            }

            var value = text.CurrentText;
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : StringTable.R();
        }

        void CloseSortingOverlay()
        {
            galleryView?.CloseSortingOverlay();
        }

        /// <summary>
        /// Accepts only active, enabled Buttons and Toggles not seen before and not under any
        /// excluded root. Accepted items are marked visited, so each is collected at most once.
        /// </summary>
        private void TryCollect(Selectable selectable, HashSet<Selectable> visited, List<Selectable> collected, Transform carouselRoot, Transform galleryRoot, Transform filterRoot, Transform sortingRoot)
        {
            if (selectable == null || visited.Contains(selectable) || !selectable.isActiveAndEnabled)
            {
                return;
            }

            if (!(selectable is Button) && !(selectable is Toggle))
            {
                return;
            }

            if (carouselRoot != null && selectable.transform.IsChildOf(carouselRoot))
            {
                return;
            }

            if (galleryRoot != null && selectable.transform.IsChildOf(galleryRoot))
            {
                return;
            }

            if (filterRoot != null && selectable.transform.IsChildOf(filterRoot))
            {
                return;
            }

            if (sortingRoot != null && selectable.transform.IsChildOf(sortingRoot))
            {
                return;
            }

            // Skips any other Toggle on the classification toggle's own object or one of its
            // ancestors, since IsChildOf is also true for the same transform. The classification
            // control is therefore listed only once.
            if (selectable is Toggle && classificationToggle != null && selectable != classificationToggle && classificationToggle.transform.IsChildOf(selectable.transform))
            {
                return;
            }

            visited.Add(selectable);
            collected.Add(selectable);
        }

        /// <summary>
        /// Walks up the base types because Type.GetField does not return private fields declared on
        /// a base class. Returns null when no class in the chain has the field, or when its value
        /// is not a T.
        /// </summary>
        private static T GetFieldValue<T>(object instance, string fieldName) where T : class
        {
            if (instance == null)
            {
                return null;
            }

            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance) as T;
                }
            }
            return null;
        }

        private static void GoBack()
        {
            HubMenuAccessibility.TryDismissMenu();
        }

        /// <summary>
        /// Sorts by height first, then x. A control at y=100, x=50 gets -999,950 and one at y=80,
        /// x=10 gets -799,990, so the higher control comes first. The ordering holds only while x
        /// differences stay below 10000 times the vertical gap between rows.
        /// </summary>
        private static float GetSortKey(Transform transform)
        {
            var position = transform.position;
            return (-position.y * 10000f) + position.x;
        }

        /// <summary>
        /// Replaces every section with a single section holding the tutorial's focused element and
        /// records that element. If the element is gone or inactive, sections stay empty and
        /// sectionIndex stays -1. A Toggle element is put in radio-toggle mode.
        /// </summary>
        void FocusFtueElement()
        {
            StopFtueWait();
            sections.Clear();
            sectionIndex = -1;
            upperSectionIndex = lowerSectionIndex = gallerySectionIndex = -1;
            // The snapshot is cleared so that, once the tutorial ends, Reset rebuilds the full
            // sections.
            lastSnapshot = string.Empty;
            var element = FtueState.FocusedElement;
            ftueFocusedElement = element;
            if (element == null || !element.isActiveAndEnabled)
            {
                return;
            }

            var section = AddSection(new List<Selectable> { element });
            section.RadioToggleMode = element is Toggle;
            sectionIndex = 0;
            sections[sectionIndex].MoveHorizontal(true, true);
        }

        /// <summary>
        /// Nothing in this class removes the handler, so one subscription lasts for the navigator's
        /// lifetime.
        /// </summary>
        void SubscribeToFocusChanges()
        {
            if (subscribedToFocus)
            {
                return;
            }

            FtueState.FocusedElementChanged += OnFocusedElementChanged;
            subscribedToFocus = true;
        }

        /// <summary>
        /// Reacts only while this screen is active and has a controller, only to a new element, and
        /// only while the tutorial still runs.
        /// </summary>
        void OnFocusedElementChanged()
        {
            if (!isActive || controller == null)
            {
                return;
            }

            if (FtueState.FocusedElement == ftueFocusedElement)
            {
                return;
            }

            if (FtueState.FtueIsRunning)
            {
                FocusFtueElement();
            }
        }

        /// <summary>
        /// Any earlier wait is stopped first, so at most one WaitForFtue coroutine runs.
        /// </summary>
        void StartFtueWait()
        {
            StopFtueWait();
            ftueWaitRoutine = TPCI.Coroutines.AnywhereCoroutine.Instance.@unmanaged.StartCoroutine(WaitForFtue());
        }

        void StopFtueWait()
        {
            if (ftueWaitRoutine != null)
            {
                TPCI.Coroutines.AnywhereCoroutine.Instance.@unmanaged.StopCoroutine(ftueWaitRoutine);
                ftueWaitRoutine = null;
            }
        }

        /// <summary>
        /// Waits while the tutorial runs and its manager's animator exists but is disabled, then
        /// one more frame. No announcement is made if the tutorial's speech-claiming state is
        /// active. The handle is cleared before each exit so StopFtueWait does not try to stop a
        /// finished coroutine. The section is announced only if the screen is still active and has
        /// sections.
        /// </summary>
        System.Collections.IEnumerator WaitForFtue()
        {
            var ftueManager = ManagerSingleton<FTUEManager>.instance;
            var animator = ftueManager != null ? ftueManager.GetComponent<Animator>() : null;
            while (FtueState.FtueIsRunning && animator != null && !animator.enabled)
            {
                yield return null;
            }

            yield return null;

            if (FtueState.FtueSpeechClaimingStateActive)
            {
                ftueWaitRoutine = null;
                yield break;
            }

            ftueWaitRoutine = null;
            if (isActive && sections.Count > 0)
            {
                AnnounceCurrentSection();
            }
        }
    }
}
