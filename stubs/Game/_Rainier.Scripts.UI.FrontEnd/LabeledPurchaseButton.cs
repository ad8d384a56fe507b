// Stand-in for the game's LabeledPurchaseButton (only what the mods use).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace _Rainier.Scripts.UI.FrontEnd
{
    public class LabeledPurchaseButton : MonoBehaviour
    {
        private Button button;
        private GameObject buttonContent;
        private TMP_Text buttonLabel;
        private TMP_Text costLabel;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(string label, int cost)
        {
            if (buttonLabel != null) buttonLabel.text = label;
            if (costLabel != null) costLabel.text = cost.ToString();
            if (buttonContent != null) buttonContent.SetActive(true);
        }
    }
}
