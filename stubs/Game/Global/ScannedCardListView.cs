// Stand-in for the game's ScannedCardListView (only what the mods use).
using UnityEngine;
using UnityEngine.Events;
public class ScannedCardListView : MonoBehaviour
{
    public int count;
    public UnityEvent onListUpdated = new UnityEvent();
}
