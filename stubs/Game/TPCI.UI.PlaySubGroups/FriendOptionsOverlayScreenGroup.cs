// Stand-in for the game's FriendOptionsOverlayScreenGroup (only what the mods use).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.UI;

namespace TPCI.UI.PlaySubGroups
{
    public class FriendOptionsOverlayScreenGroup : OverlayScreenGroup
    {
        private Button challengeOption;
        private Button removeOption;
        private TMP_Text headerText;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.SetActive(false); }
    }
}
