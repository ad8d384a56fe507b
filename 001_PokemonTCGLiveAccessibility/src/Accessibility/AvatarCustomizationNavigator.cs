/*
 * Provides keyboard navigation for the avatar customization screen of HUBProfileController and
 * builds text for each position, which it passes to the screen manager's Speech object.
 * ApplyPatches resolves private members by reflection and installs Harmony postfixes; those static
 * postfixes reach the navigator through the static instance field to attach it to the controller
 * and push it on the ScreenManager, or to detach it. Once attached, Reset dispatches key presses
 * by the current NavigationLevel. Up and Down move between levels in LevelOrder and skip any level
 * whose widgets are absent. Tab, colour, slider and back-button widgets are looked up again by the
 * Find methods whenever the navigator is activated or focused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Accessibility;

internal sealed class AvatarCustomizationNavigator : INamedTarget
{
    /// <summary>
    /// Levels the cursor can be on. Their order here matches LevelOrder, and Up moves toward Back.
    /// </summary>
    private enum NavigationLevel
    {
        Items,
        Sliders,
        Colors,
        Tabs,
        Back,
    }

    public string Name => Localization2.StringTable.dW();

    /// <summary>
    /// Static because the Harmony postfixes are static methods. Each construction overwrites it, so
    /// the most recently built navigator is the one the postfixes drive.
    /// </summary>
    private static AvatarCustomizationNavigator instance;

    private readonly ScreenManager screenManager;

    private HUBProfileController profileController;

    /// <summary>
    /// Starts at -1, the same value SelectCategory_Postfix treats as "no category" and
    /// CloseCustomization passes to SetState.
    /// </summary>
    private SharedSDKUtils.AvatarCustomizationType category = (SharedSDKUtils.AvatarCustomizationType)(-1);

    /// <summary>
    /// Position in the list read through itemsField. Announce resets it to 0 when it falls outside
    /// the list.
    /// </summary>
    private int itemIndex;

    /// <summary>
    /// Set when the navigator is pushed on the screen manager and cleared by Detach, so the
    /// navigator is pushed only once per open and removed only once.
    /// </summary>
    private bool isOpen;

    private NavigationLevel level = NavigationLevel.Items;

    /// <summary>
    /// 0 for firstTab, 1 for secondTab. HandleTabsInput keeps it within that range.
    /// </summary>
    private int tabIndex;

    /// <summary>
    /// Filled by FindTabs. Both tabs must be non-null for the Tabs level to be entered
    /// (TabsAvailable).
    /// </summary>
    private UnityEngine.UI.Selectable firstTab;

    private UnityEngine.UI.Selectable secondTab;

    private int colorIndex;

    /// <summary>
    /// Only toggles active when FindColorToggles ran. The list is rebuilt each time the Colors
    /// level is entered.
    /// </summary>
    private readonly List<UnityEngine.UI.Toggle> colorToggles = new List<UnityEngine.UI.Toggle>();

    private string colorGroupLabel = string.Empty;

    private UnityEngine.UI.Button backButton;

    /// <summary>
    /// sliders and sliderLabels are filled together by AddSlider, so index i in one matches index i
    /// in the other.
    /// </summary>
    private readonly List<UnityEngine.UI.Slider> sliders = new List<UnityEngine.UI.Slider>();

    private readonly List<string> sliderLabels = new List<string>();

    private int sliderIndex;

    /// <summary>
    /// Up walks forward through this array and Down walks backward; see MoveToNextLevel and
    /// MoveToPreviousLevel.
    /// </summary>
    private static readonly NavigationLevel[] LevelOrder = new NavigationLevel[5]
    {
        NavigationLevel.Items,
        NavigationLevel.Sliders,
        NavigationLevel.Colors,
        NavigationLevel.Tabs,
        NavigationLevel.Back
    };

    /// <summary>
    /// The static reflection handles are set by ApplyPatches. A handle is null when its lookup
    /// fails, and each caller checks for that before use.
    /// </summary>
    private static System.Reflection.FieldInfo itemsField;

    private static System.Reflection.FieldInfo selectedIndexField;

    private static System.Reflection.FieldInfo columnCountField;

    private static System.Reflection.FieldInfo cellsField;

    private static System.Reflection.MethodInfo equippedIndexMethod;

    private static System.Reflection.MethodInfo ownedMethod;

    /// <summary>
    /// Change per Left or Right press, in the 0..1 range that AdjustSlider clamps to. For example,
    /// 20 presses cover the whole range.
    /// </summary>
    private const float SliderStep = 0.05f;

    public AvatarCustomizationNavigator(ScreenManager manager)
    {
        screenManager = manager;
        instance = this;
    }

    /// <summary>
    /// Builds the navigator, resolves reflected members on HUBProfileController using names from
    /// the string table, then patches two of its methods with postfixes found by name on this
    /// class. If the first target method is not found, it logs and returns without patching
    /// anything, though the reflection fields are already set. The second patch is skipped quietly
    /// when its target is missing.
    /// </summary>
    public static void ApplyPatches(HarmonyLib.Harmony harmony, ScreenManager manager)
    {
        _ = new AvatarCustomizationNavigator(manager);
        itemsField = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.dw());
        selectedIndexField = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.dX());
        columnCountField = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.dx());
        cellsField = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.dY());
        equippedIndexMethod = HarmonyLib.AccessTools.Method(typeof(HUBProfileController), Localization2.StringTable.dy());
        ownedMethod = HarmonyLib.AccessTools.Method(typeof(HUBProfileController), Localization2.StringTable.dZ(), new Type[1] { typeof(AvatarCustomizationData) });
        System.Reflection.MethodInfo methodInfo = HarmonyLib.AccessTools.Method(typeof(HUBProfileController), Localization2.StringTable.dz());
        if (methodInfo == null)
        {
            FileLogger.LogError(Localization2.StringTable.EA());
            return;
        }
        harmony.Patch(methodInfo, null, new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(AvatarCustomizationNavigator), Localization2.StringTable.Ea())));
        System.Reflection.MethodInfo methodInfo2 = HarmonyLib.AccessTools.Method(typeof(HUBProfileController), Localization2.StringTable.EB());
        if (methodInfo2 != null)
        {
            harmony.Patch(methodInfo2, null, new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(AvatarCustomizationNavigator), Localization2.StringTable.Eb())));
        }
        FileLogger.Log(Localization2.StringTable.EC());
    }

    /// <summary>
    /// Runs after the controller picks a category. A category of -1 detaches. Otherwise the
    /// navigator binds to this controller. When the cursor is at the Tabs level, it starts at item
    /// 0 rather than the equipped item, so switching tabs lands on the first entry. The first call
    /// pushes the navigator; later calls only re-announce with the category prefix.
    /// </summary>
    private static void SelectCategory_Postfix(HUBProfileController __instance, SharedSDKUtils.AvatarCustomizationType category)
    {
        if (instance != null)
        {
            if ((int)category == -1)
            {
                instance.Detach();
                return;
            }
            instance.profileController = __instance;
            bool mode = instance.level == NavigationLevel.Tabs;
            instance.category = category;
            instance.itemIndex = (mode ? 0 : instance.GetEquippedIndex());
            if (!instance.isOpen)
            {
                instance.isOpen = true;
                instance.screenManager.Push(instance);
                return;
            }
            instance.Announce(true);
        }
    }

    /// <summary>
    /// Detaches only when the closing controller is the one the navigator is bound to, so another
    /// controller resetting does not close it.
    /// </summary>
    private static void ResetFromClose_Postfix(HUBProfileController __instance)
    {
        if (instance != null && !(instance.profileController != __instance))
        {
            instance.Detach();
        }
    }

    /// <summary>
    /// Guarded by isOpen, so extra calls, for example from both CloseCustomization and a postfix,
    /// do nothing.
    /// </summary>
    private void Detach()
    {
        if (isOpen)
        {
            isOpen = false;
            screenManager.Remove(this);
            profileController = null;
        }
    }

    /// <summary>
    /// Starts at the Items level each time. FindTabs runs before FindSliders because the HeadColor
    /// slider set depends on which tab toggle is on.
    /// </summary>
    public void Activate()
    {
        level = NavigationLevel.Items;
        FindTabs();
        FindColorToggles();
        FindSliders();
        FindBackButton();
        Announce(true);
    }

    /// <summary>
    /// Same refresh as Activate, but it keeps the current level and announces without the category
    /// or group prefix.
    /// </summary>
    public void Focus()
    {
        FindTabs();
        FindColorToggles();
        FindSliders();
        FindBackButton();
        Announce(false);
    }

    public void Enter()
    {
    }

    public void Exit()
    {
        Announce(true);
    }

    /// <summary>
    /// True for the two accessory types and their two colour types.
    /// </summary>
    private static bool IsAccessoryCategory(SharedSDKUtils.AvatarCustomizationType type)
    {
        if (type != SharedSDKUtils.AvatarCustomizationType.Accessory)
        {
            if (type != SharedSDKUtils.AvatarCustomizationType.AccessorySecondary)
            {
                if (type != SharedSDKUtils.AvatarCustomizationType.AccessoryColor)
                {
                    return type == SharedSDKUtils.AvatarCustomizationType.AccessorySecondaryColor;
                }
                return true;
            }
            return true;
        }
        return true;
    }

    private static bool IsFursuitCategory(SharedSDKUtils.AvatarCustomizationType type)
    {
        return type == SharedSDKUtils.AvatarCustomizationType.Fursuit;
    }

    private static bool IsHeadColorCategory(SharedSDKUtils.AvatarCustomizationType type)
    {
        return type == SharedSDKUtils.AvatarCustomizationType.HeadColor;
    }

    /// <summary>
    /// Categories that show two tabs: the four accessory types, Fursuit and HeadColor.
    /// </summary>
    private static bool HasTabs(SharedSDKUtils.AvatarCustomizationType type)
    {
        if (!IsAccessoryCategory(type) && !IsFursuitCategory(type))
        {
            return IsHeadColorCategory(type);
        }
        return true;
    }

    /// <summary>
    /// These string-table entries are also the object names that FindTabs and FindAccessoryTabs
    /// search for, so the spoken labels and the matched children use the same text.
    /// </summary>
    private (string first, string second) GetTabLabels()
    {
        if (IsFursuitCategory(category))
        {
            return (Localization2.StringTable.Ec(), Localization2.StringTable.ED());
        }
        if (IsHeadColorCategory(category))
        {
            return (Localization2.StringTable.Ed(), Localization2.StringTable.EE());
        }
        return (Localization2.StringTable.Ee(), Localization2.StringTable.EF());
    }

    /// <summary>
    /// Any index other than 0 gives the second label.
    /// </summary>
    private string GetTabLabel(int index)
    {
        (string first, string second) labels = GetTabLabels();
        string item = labels.first;
        string item2 = labels.second;
        if (index != 0)
        {
            return item2;
        }
        return item;
    }

    /// <summary>
    /// Clears both tabs first, so a category without tabs or a missing controller leaves
    /// TabsAvailable false.
    /// </summary>
    private void FindTabs()
    {
        firstTab = null;
        secondTab = null;
        if (!HasTabs(category) || profileController == null)
        {
            return;
        }
        if (IsFursuitCategory(category))
        {
            FindTabToggles(Localization2.StringTable.Ef(), Localization2.StringTable.Ec(), Localization2.StringTable.ED());
        }
        else if (IsHeadColorCategory(category))
        {
            FindTabToggles(Localization2.StringTable.EG(), Localization2.StringTable.Ed(), Localization2.StringTable.EE());
        }
        else
        {
            FindAccessoryTabs();
        }
    }

    /// <summary>
    /// Reads the group-objects controller from the profile controller and a GameObject field on it
    /// named by fieldName. It then looks for two Toggle children by name. Tabs are set only when
    /// both are found; otherwise the earlier nulls stay and a log line records which one was
    /// missing.
    /// </summary>
    private void FindTabToggles(string fieldName, string firstName, string secondName)
    {
        TPCI.Avatar.Customizations.AvatarGroupObjectsController avatarGroupObjectsController = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.Eg())?.GetValue(profileController) as TPCI.Avatar.Customizations.AvatarGroupObjectsController;
        if (avatarGroupObjectsController == null)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.EH(), category));
            return;
        }
        GameObject gameObject = HarmonyLib.AccessTools.Field(typeof(TPCI.Avatar.Customizations.AvatarGroupObjectsController), fieldName)?.GetValue(avatarGroupObjectsController) as GameObject;
        if (gameObject == null)
        {
            FileLogger.Log(Localization2.StringTable.Eh() + fieldName + Localization2.StringTable.EI());
            return;
        }
        UnityEngine.UI.Toggle toggle = FindToggle(gameObject.transform, firstName);
        UnityEngine.UI.Toggle toggle2 = FindToggle(gameObject.transform, secondName);
        if (toggle != null && toggle2 != null)
        {
            firstTab = toggle;
            secondTab = toggle2;
            FileLogger.Log(Localization2.StringTable.Ei() + firstName + Localization2.StringTable.EJ() + secondName + Localization2.StringTable.Ej() + gameObject.name + Localization2.StringTable.dr());
        }
        else
        {
            FileLogger.Log(string.Format(Localization2.StringTable.EK(), firstName, secondName, gameObject.name, toggle != null, toggle2 != null));
        }
    }

    /// <summary>
    /// Starting point is the item ScrollRect for Accessory and AccessorySecondary and the
    /// EnhancedScroller for the accessory colour types. It walks up the ancestors, searching each
    /// one's whole subtree, including inactive objects, for the two named
    /// ColoredEventTriggerToggles. The nearest ancestor holding both wins, and the first match of
    /// each name in the subtree is used.
    /// </summary>
    private void FindAccessoryTabs()
    {
        Transform transform = null;
        if (category == SharedSDKUtils.AvatarCustomizationType.Accessory || category == SharedSDKUtils.AvatarCustomizationType.AccessorySecondary)
        {
            transform = (HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.Ek())?.GetValue(profileController) as UnityEngine.UI.ScrollRect)?.transform;
        }
        else
        {
            EnhancedUI.EnhancedScroller.EnhancedScroller obj = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.EL())?.GetValue(profileController) as EnhancedUI.EnhancedScroller.EnhancedScroller;
            transform = ((obj != null) ? obj.transform : null);
        }
        if (transform == null)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.El(), category));
            return;
        }
        // Starts at the parent, not the start transform itself. It stops at the scene root if no
        // ancestor has both toggles.
        for (Transform parent = transform.parent; parent != null; parent = parent.parent)
        {
            ColoredEventTriggerToggle[] componentsInChildren = parent.GetComponentsInChildren<ColoredEventTriggerToggle>(true);
            ColoredEventTriggerToggle firstToggle = null;
            ColoredEventTriggerToggle secondToggle = null;
            ColoredEventTriggerToggle[] array = componentsInChildren;
            foreach (ColoredEventTriggerToggle candidate in array)
            {
                if (candidate == null)
                {
                    continue;
                }
                string name = candidate.gameObject.name;
                if (firstToggle == null && string.Equals(name, Localization2.StringTable.Ee(), StringComparison.OrdinalIgnoreCase))
                {
                    firstToggle = candidate;
                }
                else if (secondToggle == null && string.Equals(name, Localization2.StringTable.EF(), StringComparison.OrdinalIgnoreCase))
                {
                    secondToggle = candidate;
                }
            }
            if (firstToggle != null && secondToggle != null)
            {
                firstTab = firstToggle.MyToggle;
                secondTab = secondToggle.MyToggle;
                FileLogger.Log(string.Format(Localization2.StringTable.EM(), parent.name, category));
                return;
            }
        }
        FileLogger.Log(string.Format(Localization2.StringTable.Em(), category));
    }

    /// <summary>
    /// GetComponentsInChildren includes root itself, so root can match. The first object with a
    /// matching name that also has a Toggle is returned; objects with the right name but no Toggle
    /// are skipped.
    /// </summary>
    private static UnityEngine.UI.Toggle FindToggle(Transform root, string name)
    {
        Transform[] componentsInChildren = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform transform in componentsInChildren)
        {
            if (!(transform == null) && string.Equals(transform.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
            {
                UnityEngine.UI.Toggle component = transform.GetComponent<UnityEngine.UI.Toggle>();
                if (component != null)
                {
                    return component;
                }
            }
        }
        return null;
    }

    private bool TabsAvailable
    {
        get
        {
            if (firstTab != null)
            {
                return secondTab != null;
            }
            return false;
        }
    }

    private bool ColorsAvailable => colorToggles.Count > 0;

    /// <summary>
    /// Colour pickers exist only for Fursuit and Head.
    /// </summary>
    private static bool HasColorGroups(SharedSDKUtils.AvatarCustomizationType type)
    {
        if (type != SharedSDKUtils.AvatarCustomizationType.Fursuit)
        {
            return type == SharedSDKUtils.AvatarCustomizationType.Head;
        }
        return true;
    }

    /// <summary>
    /// Uses the first colour group in dictionary enumeration order whose object is active in the
    /// hierarchy. From that group it collects only active toggles in the scroll content. If no
    /// group is active, scrollRect stays null and the list stays empty, so the Eyes default is
    /// never used for a label.
    /// </summary>
    private void FindColorToggles()
    {
        colorToggles.Clear();
        colorGroupLabel = string.Empty;
        if (!HasColorGroups(category) || profileController == null)
        {
            return;
        }
        TPCI.Avatar.Customizations.AvatarGroupObjectsController avatarGroupObjectsController = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.Eg())?.GetValue(profileController) as TPCI.Avatar.Customizations.AvatarGroupObjectsController;
        if (avatarGroupObjectsController == null)
        {
            return;
        }
        if (!(HarmonyLib.AccessTools.Field(typeof(TPCI.Avatar.Customizations.AvatarGroupObjectsController), Localization2.StringTable.EN())?.GetValue(avatarGroupObjectsController) is System.Collections.IDictionary dictionary))
        {
            return;
        }
        TPCI.Avatar.Customizations.ColorGroupID colorGroupID = TPCI.Avatar.Customizations.ColorGroupID.Eyes;
        UnityEngine.UI.ScrollRect scrollRect = null;
        foreach (System.Collections.DictionaryEntry entry in dictionary)
        {
            if (entry.Value is TPCI.Avatar.Customizations.ColorGroupObjects colorGroupObjects && !(colorGroupObjects._localGameObject == null) && colorGroupObjects._localGameObject.activeInHierarchy)
            {
                colorGroupID = (TPCI.Avatar.Customizations.ColorGroupID)entry.Key;
                scrollRect = colorGroupObjects._localScrollRect;
                break;
            }
        }
        if (scrollRect == null || scrollRect.content == null)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.En(), category));
            return;
        }
        UnityEngine.UI.Toggle[] componentsInChildren = scrollRect.content.GetComponentsInChildren<UnityEngine.UI.Toggle>(false);
        UnityEngine.UI.Toggle[] array = componentsInChildren;
        foreach (UnityEngine.UI.Toggle toggle in array)
        {
            if (toggle != null)
            {
                colorToggles.Add(toggle);
            }
        }
        colorGroupLabel = GetColorGroupLabel(colorGroupID);
        FileLogger.Log(string.Format(Localization2.StringTable.EO(), colorGroupID, colorToggles.Count));
    }

    /// <summary>
    /// Hair and HeadGear share one label, Mouth and Brow share another, Body has its own, and every
    /// other group gets the fallback.
    /// </summary>
    private static string GetColorGroupLabel(TPCI.Avatar.Customizations.ColorGroupID group)
    {
        return group switch
        {
            TPCI.Avatar.Customizations.ColorGroupID.Hair => Localization2.StringTable.Eo(),
            TPCI.Avatar.Customizations.ColorGroupID.HeadGear => Localization2.StringTable.Eo(),
            TPCI.Avatar.Customizations.ColorGroupID.Mouth => Localization2.StringTable.EP(),
            TPCI.Avatar.Customizations.ColorGroupID.Brow => Localization2.StringTable.EP(),
            TPCI.Avatar.Customizations.ColorGroupID.Body => Localization2.StringTable.Ep(),
            _ => Localization2.StringTable.EQ(),
        };
    }

    private bool BackAvailable => backButton != null;

    /// <summary>
    /// Cleared first so BackAvailable is false whenever the lookup fails at any step.
    /// </summary>
    private void FindBackButton()
    {
        backButton = null;
        if (profileController == null)
        {
            return;
        }
        TPCI.Avatar.Customizations.AvatarGroupObjectsController avatarGroupObjectsController = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.Eg())?.GetValue(profileController) as TPCI.Avatar.Customizations.AvatarGroupObjectsController;
        if (avatarGroupObjectsController == null)
        {
            FileLogger.Log(Localization2.StringTable.Eq());
            return;
        }
        System.Reflection.FieldInfo fieldInfo = HarmonyLib.AccessTools.Field(typeof(TPCI.Avatar.Customizations.AvatarGroupObjectsController), Localization2.StringTable.ER());
        backButton = ((fieldInfo != null) ? fieldInfo.GetValue(avatarGroupObjectsController) : null) as UnityEngine.UI.Button;
        if (backButton == null)
        {
            FileLogger.Log(Localization2.StringTable.Er());
        }
    }

    private bool SliderAvailable => sliders.Count > 0;

    /// <summary>
    /// Null when sliderIndex is out of range, including when the list is empty.
    /// </summary>
    private UnityEngine.UI.Slider CurrentSlider
    {
        get
        {
            if (sliderIndex < 0 || sliderIndex >= sliders.Count)
            {
                return null;
            }
            return sliders[sliderIndex];
        }
    }

    /// <summary>
    /// Slider controls exist only for Head and HeadColor.
    /// </summary>
    private static bool HasSliders(SharedSDKUtils.AvatarCustomizationType type)
    {
        if (type != SharedSDKUtils.AvatarCustomizationType.Head)
        {
            return type == SharedSDKUtils.AvatarCustomizationType.HeadColor;
        }
        return true;
    }

    /// <summary>
    /// Head gets one slider. HeadColor gets two when the second tab toggle is on and one otherwise,
    /// so FindTabs must have run for the current category first. Fields that are missing or not
    /// Sliders are skipped without a label.
    /// </summary>
    private void FindSliders()
    {
        sliders.Clear();
        sliderLabels.Clear();
        if (!HasSliders(category) || profileController == null)
        {
            return;
        }
        TPCI.Avatar.Customizations.AvatarGroupObjectsController controller = HarmonyLib.AccessTools.Field(typeof(HUBProfileController), Localization2.StringTable.Eg())?.GetValue(profileController) as TPCI.Avatar.Customizations.AvatarGroupObjectsController;
        if (controller == null)
        {
            return;
        }
        if (category == SharedSDKUtils.AvatarCustomizationType.Head)
        {
            AddSlider(controller, Localization2.StringTable.ES(), Localization2.StringTable.Es());
        }
        else if (category == SharedSDKUtils.AvatarCustomizationType.HeadColor)
        {
            if (secondTab is UnityEngine.UI.Toggle { isOn: not false })
            {
                AddSlider(controller, Localization2.StringTable.ET(), Localization2.StringTable.Et());
                AddSlider(controller, Localization2.StringTable.EU(), Localization2.StringTable.Eu());
            }
            else
            {
                AddSlider(controller, Localization2.StringTable.EV(), Localization2.StringTable.Ev());
            }
        }
        if (sliders.Count > 0)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.EW(), category, sliders.Count, string.Join(Localization2.StringTable.d(), sliderLabels)));
        }
        else
        {
            FileLogger.Log(string.Format(Localization2.StringTable.Ew(), category));
        }
    }

    private void AddSlider(TPCI.Avatar.Customizations.AvatarGroupObjectsController controller, string fieldName, string label)
    {
        if (HarmonyLib.AccessTools.Field(typeof(TPCI.Avatar.Customizations.AvatarGroupObjectsController), fieldName)?.GetValue(controller) is UnityEngine.UI.Slider item)
        {
            sliders.Add(item);
            sliderLabels.Add(label);
        }
    }

    /// <summary>
    /// Returns the first toggle that is on, or 0 when none is, so entering Colors always starts on
    /// a valid index when the list is non-empty.
    /// </summary>
    private int GetSelectedColorIndex()
    {
        for (int i = 0; i < colorToggles.Count; i++)
        {
            if (colorToggles[i] != null && colorToggles[i].isOn)
            {
                return i;
            }
        }
        return 0;
    }

    public string GetDescription()
    {
        return string.Format(Localization2.StringTable.EX(), category, itemIndex);
    }

    /// <summary>
    /// Dispatches key presses for the current level. GetKeyDown is true only during the frame of
    /// the press, so presses count only when this runs that frame. It does nothing while the
    /// application lacks focus. Escape or Backspace closes from any level. A lost controller
    /// detaches the navigator.
    /// </summary>
    public void Reset()
    {
        if (profileController == null)
        {
            Detach();
        }
        else if (UnityEngine.Application.isFocused)
        {
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape) || UnityEngine.Input.GetKeyDown(KeyCode.Backspace))
            {
                CloseCustomization();
            }
            else if (level == NavigationLevel.Back)
            {
                HandleBackInput();
            }
            else if (level == NavigationLevel.Tabs)
            {
                HandleTabsInput();
            }
            else if (level == NavigationLevel.Colors)
            {
                HandleColorsInput();
            }
            else if (level == NavigationLevel.Sliders)
            {
                HandleSlidersInput();
            }
            else
            {
                HandleItemsInput();
            }
        }
    }

    /// <summary>
    /// Treats the items as a grid laid out row by row. The column count comes from the measured
    /// accessory cells or from the controller's field, and is at least 1 so the division in
    /// MoveInRow and MoveBetweenRows is safe. Up on the top row leaves the grid for the next
    /// available level. Down on the last row does nothing.
    /// </summary>
    private void HandleItemsInput()
    {
        System.Collections.IList items = GetItems();
        if (items == null || items.Count == 0)
        {
            return;
        }
        int columns = Math.Max(1, UsesAccessoryGrid(category) ? CountAccessoryColumns() : GetColumnCount());
        if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow))
        {
            MoveInRow(1, items.Count, columns);
            return;
        }
        if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow))
        {
            MoveInRow(-1, items.Count, columns);
            return;
        }
        if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            MoveBetweenRows(1, items.Count, columns);
            return;
        }
        if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            bool moved = MoveBetweenRows(-1, items.Count, columns);
            FileLogger.Log(string.Format(Localization2.StringTable.Ex(), itemIndex, columns, moved));
            if (!moved)
            {
                MoveToNextLevel(NavigationLevel.Items);
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
        {
            SelectCurrentItem();
        }
    }

    /// <summary>
    /// Only two tabs exist, so Left and Right stop at 0 and 1. Down returns toward Colors, Sliders
    /// or Items, and Up goes to Back if it exists.
    /// </summary>
    private void HandleTabsInput()
    {
        if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow))
        {
            if (tabIndex < 1)
            {
                tabIndex++;
                AnnounceTab();
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (tabIndex > 0)
            {
                tabIndex--;
                AnnounceTab();
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            MoveToPreviousLevel(NavigationLevel.Tabs);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            MoveToNextLevel(NavigationLevel.Tabs);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
        {
            ActivateTab();
        }
    }

    /// <summary>
    /// If the colour list has emptied since it was filled, it falls back to Items instead of
    /// reading an empty list.
    /// </summary>
    private void HandleColorsInput()
    {
        if (colorToggles.Count == 0)
        {
            level = NavigationLevel.Items;
            Announce(true);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow))
        {
            if (colorIndex < colorToggles.Count - 1)
            {
                colorIndex++;
                AnnounceColor(false);
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (colorIndex > 0)
            {
                colorIndex--;
                AnnounceColor(false);
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            MoveToPreviousLevel(NavigationLevel.Colors);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            MoveToNextLevel(NavigationLevel.Colors);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
        {
            SelectCurrentColor();
        }
    }

    /// <summary>
    /// Starts on the tab that is currently active rather than the last one visited.
    /// </summary>
    private void EnterTabs()
    {
        level = NavigationLevel.Tabs;
        tabIndex = GetActiveTabIndex();
        FileLogger.Log(string.Format(Localization2.StringTable.EY(), tabIndex));
        AnnounceTab();
    }

    /// <summary>
    /// Starts on the colour that is currently on, and announces the colour group name first.
    /// </summary>
    private void EnterColors()
    {
        level = NavigationLevel.Colors;
        colorIndex = GetSelectedColorIndex();
        FileLogger.Log(string.Format(Localization2.StringTable.Ey(), colorGroupLabel, colorIndex, colorToggles.Count));
        AnnounceColor(true);
    }

    /// <summary>
    /// Clamps a stale colorIndex to 0 before reading. With alsoAnnounceCategory set and a group
    /// label present, it passes the label with true and the colour text with false; otherwise it
    /// passes only the colour text with true.
    /// </summary>
    private void AnnounceColor(bool alsoAnnounceCategory)
    {
        if (colorToggles.Count != 0)
        {
            if (colorIndex < 0 || colorIndex >= colorToggles.Count)
            {
                colorIndex = 0;
            }
            UnityEngine.UI.Toggle toggle = colorToggles[colorIndex];
            if (toggle != null)
            {
                toggle.Select();
            }
            string text = DescribeColor(colorIndex, colorToggles.Count);
            if (alsoAnnounceCategory && !string.IsNullOrEmpty(colorGroupLabel))
            {
                screenManager.Speech.A(colorGroupLabel, true);
                screenManager.Speech.A(text, false);
            }
            else
            {
                screenManager.Speech.A(text, true);
            }
        }
    }

    /// <summary>
    /// The first and third format arguments are both index+1. For example, the third of eight
    /// colours passes 3, the on or off text, 3 and 8.
    /// </summary>
    private string DescribeColor(int index, int count)
    {
        UnityEngine.UI.Toggle toggle = colorToggles[index];
        string state = (((toggle != null) && toggle.isOn) ? Localization2.StringTable.Ez() : Localization2.StringTable.EZ());
        return string.Format(Localization2.StringTable.eA(), index + 1, state, index + 1, count);
    }

    /// <summary>
    /// Only turns a toggle on, never off. Re-announcing afterwards reports the new state.
    /// </summary>
    private void SelectCurrentColor()
    {
        if (colorIndex >= 0 && colorIndex < colorToggles.Count)
        {
            UnityEngine.UI.Toggle toggle = colorToggles[colorIndex];
            if (!(toggle == null))
            {
                if (!toggle.isOn)
                {
                    toggle.isOn = true;
                }
                AnnounceColor(false);
            }
        }
    }

    /// <summary>
    /// The empty loop body is intended: TryEnterLevel does the switching, and the loop stops at the
    /// first level it can enter. If none above is available, level and the announcement stay
    /// unchanged. For example, from Items in the Head category, Sliders is tried first.
    /// </summary>
    private void MoveToNextLevel(NavigationLevel from)
    {
        int start = Array.IndexOf(LevelOrder, from);
        for (int i = start + 1; i < LevelOrder.Length && !TryEnterLevel(LevelOrder[i]); i++)
        {
        }
    }

    /// <summary>
    /// Items is first in LevelOrder and TryEnterLevel(Items) always succeeds, so moving down from
    /// any later level ends on some level.
    /// </summary>
    private void MoveToPreviousLevel(NavigationLevel from)
    {
        int start = Array.IndexOf(LevelOrder, from);
        for (int i = start - 1; i >= 0 && !TryEnterLevel(LevelOrder[i]); i--)
        {
        }
    }

    /// <summary>
    /// Colors and Sliders re-scan their widgets before checking availability, because the visible
    /// group or tab may have changed. Tabs and Back use what the last FindTabs and FindBackButton
    /// found.
    /// </summary>
    private bool TryEnterLevel(NavigationLevel target)
    {
        switch (target)
        {
            case NavigationLevel.Back:
                if (BackAvailable)
                {
                    EnterBack();
                    return true;
                }
                return false;
            case NavigationLevel.Tabs:
                if (TabsAvailable)
                {
                    EnterTabs();
                    return true;
                }
                return false;
            case NavigationLevel.Colors:
                if (HasColorGroups(category))
                {
                    FindColorToggles();
                    if (ColorsAvailable)
                    {
                        EnterColors();
                        return true;
                    }
                }
                return false;
            case NavigationLevel.Sliders:
                if (HasSliders(category))
                {
                    FindSliders();
                    if (SliderAvailable)
                    {
                        EnterSliders();
                        return true;
                    }
                }
                return false;
            case NavigationLevel.Items:
                level = NavigationLevel.Items;
                Announce(true);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Back is last in LevelOrder, so there is no Up case. If the button has gone, it drops to the
    /// previous available level.
    /// </summary>
    private void HandleBackInput()
    {
        if (!BackAvailable)
        {
            MoveToPreviousLevel(NavigationLevel.Back);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            MoveToPreviousLevel(NavigationLevel.Back);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.Space))
        {
            PressBack();
        }
    }

    private void EnterBack()
    {
        level = NavigationLevel.Back;
        FileLogger.Log(Localization2.StringTable.ea());
        AnnounceBack();
    }

    private void AnnounceBack()
    {
        if (backButton != null)
        {
            backButton.Select();
        }
        screenManager.Speech.A(Localization2.StringTable.eB(), true);
    }

    /// <summary>
    /// Fires the button's onClick listeners directly rather than through a pointer event.
    /// </summary>
    private void PressBack()
    {
        if (!(backButton == null))
        {
            backButton.onClick?.Invoke();
        }
    }

    /// <summary>
    /// Up and Down step through the sliders and leave the level only past the first or last one.
    /// Left and Right change the value of the current slider.
    /// </summary>
    private void HandleSlidersInput()
    {
        if (!SliderAvailable)
        {
            MoveToPreviousLevel(NavigationLevel.Sliders);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.RightArrow))
        {
            AdjustSlider(1);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow))
        {
            AdjustSlider(-1);
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow))
        {
            if (sliderIndex > 0)
            {
                sliderIndex--;
                AnnounceSlider(alsoAnnounceOption: true);
            }
            else
            {
                MoveToNextLevel(NavigationLevel.Sliders);
            }
        }
        else if (UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
        {
            if (sliderIndex < sliders.Count - 1)
            {
                sliderIndex++;
                AnnounceSlider(alsoAnnounceOption: true);
            }
            else
            {
                MoveToPreviousLevel(NavigationLevel.Sliders);
            }
        }
    }

    /// <summary>
    /// Always starts on the first slider, whichever one was used last time.
    /// </summary>
    private void EnterSliders()
    {
        level = NavigationLevel.Sliders;
        sliderIndex = 0;
        FileLogger.Log(string.Format(Localization2.StringTable.eb(), sliders.Count));
        AnnounceSlider(alsoAnnounceOption: true);
    }

    /// <summary>
    /// Selects the slider and reports its value as a percent, for example 0.456 becomes 46. With
    /// alsoAnnounceOption set and a label present, the label comes before the percent.
    /// </summary>
    private void AnnounceSlider(bool alsoAnnounceOption)
    {
        UnityEngine.UI.Slider currentSlider = CurrentSlider;
        if (!(currentSlider == null))
        {
            currentSlider.Select();
            int percent = UnityEngine.Mathf.RoundToInt(currentSlider.value * 100f);
            string text = ((sliderIndex < sliderLabels.Count) ? sliderLabels[sliderIndex] : string.Empty);
            if (alsoAnnounceOption && !string.IsNullOrEmpty(text))
            {
                screenManager.Speech.A(string.Format(Localization2.StringTable.eC(), text, percent), true);
            }
            else
            {
                screenManager.Speech.A(string.Format(Localization2.StringTable.ec(), percent), true);
            }
        }
    }

    /// <summary>
    /// Clamp01 keeps the new value within 0..1. At 0.98, Right gives 1.03, which clamps to 1.
    /// Another Right gives 1 again, which Approximately treats as no change, so nothing is set or
    /// announced.
    /// </summary>
    private void AdjustSlider(int direction)
    {
        UnityEngine.UI.Slider currentSlider = CurrentSlider;
        if (!(currentSlider == null))
        {
            float value = UnityEngine.Mathf.Clamp01(currentSlider.value + (float)direction * SliderStep);
            if (!UnityEngine.Mathf.Approximately(value, currentSlider.value))
            {
                currentSlider.value = value;
                AnnounceSlider(alsoAnnounceOption: false);
            }
        }
    }

    /// <summary>
    /// For accessory categories the tab follows the category: the secondary types are tab 1 and all
    /// others 0. For Fursuit and HeadColor it reads the second toggle, with 1 when it is on.
    /// </summary>
    private int GetActiveTabIndex()
    {
        if (!IsFursuitCategory(category) && !IsHeadColorCategory(category))
        {
            return category switch
            {
                SharedSDKUtils.AvatarCustomizationType.AccessorySecondary => 1,
                SharedSDKUtils.AvatarCustomizationType.AccessorySecondaryColor => 1,
                _ => 0,
            };
        }
        if (secondTab is UnityEngine.UI.Toggle { isOn: not false })
        {
            return 1;
        }
        return 0;
    }

    private void AnnounceTab()
    {
        UnityEngine.UI.Selectable selectable = ((tabIndex == 0) ? firstTab : secondTab);
        if (!(selectable == null))
        {
            selectable.Select();
            screenManager.Speech.A(string.Format(Localization2.StringTable.eD(), GetTabLabel(tabIndex), tabIndex + 1), true);
        }
    }

    /// <summary>
    /// A Toggle is only switched on, and a Button has its listeners invoked. Only Fursuit and
    /// HeadColor tabs are re-announced here.
    /// </summary>
    private void ActivateTab()
    {
        UnityEngine.UI.Selectable selectable = ((tabIndex == 0) ? firstTab : secondTab);
        if (!(selectable == null))
        {
            if (selectable is UnityEngine.UI.Toggle toggle)
            {
                if (!toggle.isOn)
                {
                    toggle.isOn = true;
                }
            }
            else if (selectable is UnityEngine.UI.Button button)
            {
                button.onClick?.Invoke();
            }
            if (IsFursuitCategory(category) || IsHeadColorCategory(category))
            {
                AnnounceTab();
            }
        }
    }

    /// <summary>
    /// Moves within the current row only. With 8 items and 3 columns at index 7, the row spans
    /// 6..7, so Right targets 8 and fails while Left reaches 6.
    /// </summary>
    private bool MoveInRow(int step, int count, int columns)
    {
        int rowStart = itemIndex / columns * columns;
        int rowEnd = Math.Min(rowStart + columns - 1, count - 1);
        int target = itemIndex + step;
        if (target < rowStart || target > rowEnd)
        {
            return false;
        }
        itemIndex = target;
        Announce(false);
        return true;
    }

    /// <summary>
    /// Keeps the column and clamps it to the end of a short last row. With 8 items and 3 columns at
    /// index 4 (row 1, column 1), Down goes to row 2, which spans 6..7, and lands on 7. Up from row
    /// 0 fails, which lets HandleItemsInput leave the grid.
    /// </summary>
    private bool MoveBetweenRows(int step, int count, int columns)
    {
        int row = itemIndex / columns;
        int column = itemIndex % columns;
        int targetRow = row + step;
        if (targetRow < 0)
        {
            return false;
        }
        int targetRowStart = targetRow * columns;
        if (targetRowStart >= count)
        {
            return false;
        }
        int targetRowEnd = Math.Min(targetRowStart + columns - 1, count - 1);
        int target = Math.Min(targetRowStart + column, targetRowEnd);
        if (target == itemIndex)
        {
            return false;
        }
        itemIndex = target;
        Announce(false);
        return true;
    }

    /// <summary>
    /// Falls back to 1 when the field is missing, null, non-int or throws, so the grid degrades to
    /// a single column.
    /// </summary>
    private int GetColumnCount()
    {
        if (profileController == null || columnCountField == null)
        {
            return 1;
        }
        try
        {
            return Math.Max(1, (int)(columnCountField.GetValue(profileController) ?? 1));
        }
        catch
        {
            return 1;
        }
    }

    private static bool UsesAccessoryGrid(SharedSDKUtils.AvatarCustomizationType type)
    {
        if (type != SharedSDKUtils.AvatarCustomizationType.Accessory)
        {
            return type == SharedSDKUtils.AvatarCustomizationType.AccessorySecondary;
        }
        return true;
    }

    /// <summary>
    /// Counts active cells whose world y is within 1 unit of the first active cell's y, and stops
    /// at the first active cell outside that band. For example, active cells at y 100, 100, 100 and
    /// then 40 give 3 columns. Inactive cells are skipped. Any failure or an empty list gives 1.
    /// </summary>
    private int CountAccessoryColumns()
    {
        if (profileController == null || cellsField == null)
        {
            return 1;
        }
        try
        {
            if (!(cellsField.GetValue(profileController) is System.Collections.IList list) || list.Count == 0)
            {
                return 1;
            }
            float firstRowY = float.NaN;
            int columns = 0;
            foreach (object item in list)
            {
                if (item is Component { } component && !(component == null) && component.gameObject.activeInHierarchy)
                {
                    float y = component.transform.position.y;
                    if (float.IsNaN(firstRowY))
                    {
                        firstRowY = y;
                        columns = 1;
                    }
                    else
                    {
                        if (!(Math.Abs(y - firstRowY) <= 1f))
                        {
                            break;
                        }
                        columns++;
                    }
                }
            }
            return Math.Max(1, columns);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// After asking the controller to select the item, it reads back the selected index so
    /// itemIndex follows the controller. A negative or non-int value is ignored.
    /// </summary>
    private void SelectCurrentItem()
    {
        if (!(profileController == null))
        {
            profileController.SelectItemByIndex(itemIndex, true);
            if (selectedIndexField?.GetValue(profileController) is int selected && selected >= 0)
            {
                itemIndex = selected;
            }
            Announce(false);
        }
    }

    /// <summary>
    /// Setting the state to -1 closes the category view. Detach follows and is harmless if a
    /// postfix already detached.
    /// </summary>
    private void CloseCustomization()
    {
        if (!(profileController == null))
        {
            profileController.SetState((SharedSDKUtils.AvatarCustomizationType)(-1));
            Detach();
        }
    }

    /// <summary>
    /// Null when the controller or field is missing or the value is not an IList. Callers treat
    /// null like an empty list.
    /// </summary>
    private System.Collections.IList GetItems()
    {
        if (profileController == null || itemsField == null)
        {
            return null;
        }
        return itemsField.GetValue(profileController) as System.Collections.IList;
    }

    /// <summary>
    /// Any failure gives 0, the same value as the first item's index.
    /// </summary>
    private int GetEquippedIndex()
    {
        if (profileController == null || equippedIndexMethod == null)
        {
            return 0;
        }
        try
        {
            object obj = equippedIndexMethod.Invoke(profileController, null);
            if (obj is int)
            {
                return (int)obj;
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Any failure reports the item as not owned.
    /// </summary>
    private bool IsOwned(AvatarCustomizationData data)
    {
        if (profileController == null || ownedMethod == null)
        {
            return false;
        }
        try
        {
            object obj = ownedMethod.Invoke(profileController, new object[1] { data });
            if (obj is bool)
            {
                return (bool)obj;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the text for the current level. The announce flag adds the category or group prefix
    /// at the Items, Colors and Sliders levels. The Tabs level re-reads the active tab. The Items
    /// level clamps itemIndex, stays silent for an item that is not AvatarCustomizationData, and
    /// otherwise passes the category label with true and the item text with false.
    /// </summary>
    private void Announce(bool announce)
    {
        if (profileController == null)
        {
            return;
        }
        if (level == NavigationLevel.Back)
        {
            AnnounceBack();
            return;
        }
        if (level == NavigationLevel.Tabs)
        {
            tabIndex = GetActiveTabIndex();
            screenManager.Speech.A(string.Format(Localization2.StringTable.eD(), GetTabLabel(tabIndex), tabIndex + 1), true);
            return;
        }
        if (level == NavigationLevel.Colors)
        {
            AnnounceColor(announce);
            return;
        }
        if (level == NavigationLevel.Sliders)
        {
            AnnounceSlider(announce);
            return;
        }
        System.Collections.IList items = GetItems();
        if (items == null || items.Count == 0)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.ed(), category));
            return;
        }
        if (itemIndex < 0 || itemIndex >= items.Count)
        {
            itemIndex = 0;
        }
        string text = DescribeItem(items[itemIndex] as AvatarCustomizationData, itemIndex, items.Count);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string categoryLabel = GetCategoryLabel(category);
        if (announce)
        {
            FileLogger.Log(string.Format(Localization2.StringTable.eE(), category, categoryLabel, items.Count));
            screenManager.Speech.A(categoryLabel, true);
            screenManager.Speech.A(text, false);
        }
        else
        {
            screenManager.Speech.A(text, true);
        }
    }

    /// <summary>
    /// The accessory colour types reuse the primary and secondary accessory labels, and Fursuit
    /// shares its label with the first fursuit tab. Unlisted types fall back to the enum name.
    /// </summary>
    private static string GetCategoryLabel(SharedSDKUtils.AvatarCustomizationType type)
    {
        return type switch
        {
            SharedSDKUtils.AvatarCustomizationType.Accessory => Localization2.StringTable.Ee(),
            SharedSDKUtils.AvatarCustomizationType.AccessorySecondary => Localization2.StringTable.EF(),
            SharedSDKUtils.AvatarCustomizationType.AccessoryColor => Localization2.StringTable.Ee(),
            SharedSDKUtils.AvatarCustomizationType.AccessorySecondaryColor => Localization2.StringTable.EF(),
            SharedSDKUtils.AvatarCustomizationType.Fursuit => Localization2.StringTable.Ec(),
            SharedSDKUtils.AvatarCustomizationType.FursuitColor => Localization2.StringTable.ED(),
            SharedSDKUtils.AvatarCustomizationType.Head => Localization2.StringTable.ee(),
            SharedSDKUtils.AvatarCustomizationType.HeadColor => Localization2.StringTable.eF(),
            SharedSDKUtils.AvatarCustomizationType.HeadGear => Localization2.StringTable.ef(),
            SharedSDKUtils.AvatarCustomizationType.HeadGearAddon1 => Localization2.StringTable.eG(),
            SharedSDKUtils.AvatarCustomizationType.Eyes => Localization2.StringTable.eg(),
            SharedSDKUtils.AvatarCustomizationType.EyeColor => Localization2.StringTable.eH(),
            SharedSDKUtils.AvatarCustomizationType.Voice => Localization2.StringTable.eh(),
            _ => type.ToString(),
        };
    }

    /// <summary>
    /// The name is chosen in this order: an ID containing the StringTable.K() text uses that text
    /// as the whole name; Fursuit and Head use the category and a 1-based number; everything else
    /// uses the localized ID or the raw ID. Status also has a priority: equipped, then owned, then
    /// a cost with its currency, then the fallback text.
    /// </summary>
    private string DescribeItem(AvatarCustomizationData data, int index, int count)
    {
        if (data == null)
        {
            return null;
        }
        string id = ((CustomizationData)data).ID ?? string.Empty;
        string name;
        if (id.Contains(Localization2.StringTable.K()))
        {
            name = Localization2.StringTable.K();
        }
        else if (category == SharedSDKUtils.AvatarCustomizationType.Fursuit || category == SharedSDKUtils.AvatarCustomizationType.Head)
        {
            // For example, the third Head entry formats the category with 3, not with its ID.
            name = string.Format(Localization2.StringTable.t(), category, index + 1);
        }
        else
        {
            string localized = Localize(id);
            name = (string.IsNullOrEmpty(localized) ? id : localized);
        }
        // Called for every described item, so each announcement invokes the reflected method
        // again.
        int equippedIndex = GetEquippedIndex();
        string status;
        if (index == equippedIndex)
        {
            status = Localization2.StringTable.Ez();
        }
        else if (IsOwned(data))
        {
            status = Localization2.StringTable.eI();
        }
        else if (((CustomizationData)data).Cost > 0)
        {
            status = string.Format(Localization2.StringTable.t(), ((CustomizationData)data).Cost, GetCurrencyLabel(((CustomizationData)data).currencyType));
        }
        else
        {
            status = Localization2.StringTable.ei();
        }
        // Positions are 1-based: index 2 of 10 items passes 3 and 10.
        return string.Format(Localization2.StringTable.eJ(), name, status, index + 1, count);
    }

    /// <summary>
    /// Returns null for an empty key, for a missing or blank result, and for a result containing
    /// the StringTable.a() text. DescribeItem then falls back to the raw ID.
    /// </summary>
    private static string Localize(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        string text = TPCI.Localization.LocalizationManager.Instance?.GetString(key);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        if (text.Contains(Localization2.StringTable.a()))
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Pokedust and Gold have their own labels, and every other currency shares one.
    /// </summary>
    private static string GetCurrencyLabel(SharedLogicUtils.source.DataTypes.CurrencyType currency)
    {
        return currency switch
        {
            SharedLogicUtils.source.DataTypes.CurrencyType.Pokedust => Localization2.StringTable.ej(),
            SharedLogicUtils.source.DataTypes.CurrencyType.Gold => Localization2.StringTable.eK(),
            _ => Localization2.StringTable.ek(),
        };
    }
}
