// Stand-in for the game's HUBProfileController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using EnhancedUI.EnhancedScroller;
using SharedSDKUtils;
using TPCI.Avatar.Customizations;
public class HUBProfileController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void SelectItemByIndex(int index, bool b) { _selectedItemIndex = index; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetState(AvatarCustomizationType type) { currentType = type; }
    private List<CustomizationData> _currSortedItemData = new List<CustomizationData>();
    private int _selectedItemIndex;
    private int _itemsPerRow = 1;
    private List<Component> _spawnedPhraseCustomizations = new List<Component>();
    private AvatarGroupObjectsController _avatarGroupObjectsController;
    private ScrollRect _phraseScrollRect;
    private EnhancedScroller _avatarEnhancedScroller;
    private Animator _itemsMenu;
    public AvatarCustomizationType currentType;
    public HashSet<string> ownedIds = new HashSet<string>();
    public int equippedIndex;
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetIndexForEquippedCustOfCurrentType() { return equippedIndex; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsOwned(AvatarCustomizationData data) { return data != null && ownedIds.Contains(data.ID); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SelectCategory(AvatarCustomizationType category) { currentType = category; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetFromClose() { }
}
