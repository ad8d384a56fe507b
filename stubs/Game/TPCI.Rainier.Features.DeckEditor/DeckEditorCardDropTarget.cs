// Stand-in for the game's DeckEditorCardDropTarget (only what the mods use).
using UnityEngine;
using UnityEngine.Events;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class DeckEditorCardDropTarget : MonoBehaviour
    {
        private UnityAction ftueDrop;
        private bool hasFtueDrop;
        private Transform originalParent;
    }
}
