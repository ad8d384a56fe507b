// Stand-in for the game's CardUI (only what the mods use).
using UnityEngine;
public class CardUI : MonoBehaviour
{
}
