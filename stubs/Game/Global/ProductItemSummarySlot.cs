// Stand-in for the game's ProductItemSummarySlot (only what the mods use).
using UnityEngine;
using SharedLogicUtils.source.DataTypes;
public class ProductItemSummarySlot : MonoBehaviour
{
    private ItemData currentItem;
    private int numberOfItems;
}
