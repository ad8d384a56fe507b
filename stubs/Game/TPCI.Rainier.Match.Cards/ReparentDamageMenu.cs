// Stand-in for the game's ReparentDamageMenu (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;

namespace TPCI.Rainier.Match.Cards
{
    public class ReparentDamageMenu : BattleMenu
    {
        private ReparentDamageConstraintEvaluator constraintEvaluator;
        private bool isWaitingForUpdate;
        private ReparentDamageController damageController = new ReparentDamageController();
        [MethodImpl(MethodImplOptions.NoInlining)] public ReparentDamageController GetDamageController() => damageController;
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReactToSuccessfulPlacement(Card3D placedDamage, ICardPlacementReceiver receiver) { damageController.damageCards.Remove(placedDamage); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void UnlimitedConfirm() { }
        [MethodImpl(MethodImplOptions.NoInlining)] private void TriggerOnDamageDistributionSourceChangedEvent(Card3D source, bool b) { }
        [MethodImpl(MethodImplOptions.NoInlining)] private void CompleteReparentingAction() { isOpen = false; gameObject.SetActive(false); }
    }
}
