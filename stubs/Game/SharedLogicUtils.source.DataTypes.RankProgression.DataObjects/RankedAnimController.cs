// Stand-in for the game's RankedAnimController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Localization;
namespace SharedLogicUtils.source.DataTypes.RankProgression.DataObjects
{
    public class RankedAnimController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AnimateToExp(uint startExp, uint endExp) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Play(RankedAnimController.Mode animMode) { }
        private LocText messageTxt;
        private RankData _newRankData;
        public enum Mode { RANK_UP = 0 }
    }
}
