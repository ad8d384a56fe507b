// Stand-in for the game's ShopProductCollection (only what the mods use).
using UnityEngine;
public class ShopProductCollection : MonoBehaviour
{
}
