// Stand-in for the game's AttackOverlay (only what the mods use): the attacks/abilities/retreat panel of a card.
using System;
using System.Runtime.CompilerServices;

namespace TPCI.Rainier.Match.Cards
{
    public class AttackOverlay : BattleMenu
    {
        public Card3D currentCard;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Show(Card3D card, Action onClosed, bool b) { currentCard = card; isOpen = true; gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { isOpen = false; currentCard = null; gameObject.SetActive(false); }
    }
}
