// Stand-in for the game's CardPurchasePopupParts (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class CardPurchasePopupParts : MonoBehaviour
{
    public AnimatedSetActive AnimatedSetActive;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ConfirmPurchaseButtonActions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DecreaseCardCountActions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HidePurchasePopup() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void IncreaseCardCountActions() { }
}
