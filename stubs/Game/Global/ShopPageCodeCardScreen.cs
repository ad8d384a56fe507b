// Stand-in for the game's ShopPageCodeCardScreen (only what the mods use).
using TMPro;
using System.Runtime.CompilerServices;
public class ShopPageCodeCardScreen : ShopPageSubScreen
{
    private TMP_InputField _scanResultInputField;
    private ScannedCardListView _scannedCardListView;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayScanFXAnimations(int scanFXStep) { }
}
