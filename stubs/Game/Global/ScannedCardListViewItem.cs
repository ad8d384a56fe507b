// Stand-in for the game's ScannedCardListViewItem (only what the mods use).
using UnityEngine;
public class ScannedCardListViewItem : MonoBehaviour
{
}
