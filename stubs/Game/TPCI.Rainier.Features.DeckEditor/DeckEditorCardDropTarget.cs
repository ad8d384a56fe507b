// Stand-in for the game's DeckEditorCardDropTarget (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class DeckEditorCardDropTarget : MonoBehaviour
    {
    }
}
