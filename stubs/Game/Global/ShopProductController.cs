// Stand-in for the game's ShopProductController (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using SharedLogicUtils.source.DataTypes;
using TPCI.Localization;
public class ShopProductController : MonoBehaviour
{
    public Button purchaseButton;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetItemSetID() { return itemSetId; }
    public LocText costTxt;
    public LocText titleText;
    private ItemSetReference _itemSetReference;
    public string itemSetId;
}
