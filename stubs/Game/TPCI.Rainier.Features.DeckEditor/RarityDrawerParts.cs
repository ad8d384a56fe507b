// Stand-in for the game's RarityDrawerParts (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class RarityDrawerParts : MonoBehaviour
    {
        private List<ClickableCardStack> _cardRarityInstances = new List<ClickableCardStack>();
        private int _numActiveInstances;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ShowRarityDrawer() { gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void HideRarityDrawer() { gameObject.SetActive(false); }
    }
}
