// Stand-in for the game's LabeledPurchaseButton (only what the mods use).


namespace _Rainier.Scripts.UI.FrontEnd
{
    public class LabeledPurchaseButton
    {
    }
}
