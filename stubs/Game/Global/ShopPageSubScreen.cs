// Stand-in for the game's ShopPageSubScreen (only what the mods use).
using UnityEngine;
public class ShopPageSubScreen : MonoBehaviour
{
}
