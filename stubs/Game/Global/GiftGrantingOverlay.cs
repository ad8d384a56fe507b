// Stand-in for the game's GiftGrantingOverlay (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class GiftGrantingOverlay : MonoBehaviour
{
    private Button claimButton;
    private LocText superTitleLoc;
    private LocText titleLoc;
    private LocText bodyLoc;
    private LocText giftNameLoc;
    private Transform rewardHolder;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ActivateGiftPopup() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeActivate() { gameObject.SetActive(false); }
}
