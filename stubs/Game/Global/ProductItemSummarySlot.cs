// Stand-in for the game's ProductItemSummarySlot (only what the mods use).
using UnityEngine;
public class ProductItemSummarySlot : MonoBehaviour
{
}
