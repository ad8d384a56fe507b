// Stand-in for the game's SendJoinMatchOverlayScreenGroup (only what the mods use).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace TPCI.UI.PlaySubGroups
{
    public class SendJoinMatchOverlayScreenGroup : OverlayScreenGroup
    {
        private TMP_Text deckNameText;
        private GameObject invalidIcon;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.SetActive(false); }
    }
}
