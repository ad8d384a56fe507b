// Stand-in for the game's CardPurchasePopupParts (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
public class CardPurchasePopupParts : MonoBehaviour
{
    public AnimatedSetActive AnimatedSetActive;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ConfirmPurchaseButtonActions() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DecreaseCardCountActions() { if (cardCount > 1) cardCount--; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void HidePurchasePopup() { if (AnimatedSetActive != null) AnimatedSetActive.currentlyVisible = false; gameObject.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void IncreaseCardCountActions() { cardCount++; }
    private int cardCount = 1;
    private int numOwned;
    private int calculatedCurrencyAmount;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShowPurchasePopup() { gameObject.SetActive(true); if (AnimatedSetActive != null) AnimatedSetActive.currentlyVisible = true; }
}
