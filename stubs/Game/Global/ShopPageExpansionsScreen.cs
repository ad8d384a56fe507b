// Stand-in for the game's ShopPageExpansionsScreen (only what the mods use).
using UnityEngine;
public class ShopPageExpansionsScreen : MonoBehaviour
{
}
