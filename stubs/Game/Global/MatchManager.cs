// Stand-in for the game's MatchManager (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using TPCI.Rainier.Match.Targeting;
public class MatchManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public Card3D GetCard(string entityID, BoardPos pos = default(BoardPos), int index = -1, bool b1 = true, bool b2 = false) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public static MatchManager GetInstanceFromScene() { return FindAnyObjectByType<MatchManager>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public BaseCardOwner GetOwnerForBoardPos(BoardPos pos) { return default; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TryGetCardNameFromEntityID(string entityID, out string name, bool b) { name = default; return default; }
    public CardTargetingHandler TargetingHandler { get; set; }
    public AttackOverlay attackOverlay;
    public CentralMessageBar MessageBarScreenSpace { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartGame() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadEndBattleScreen() { }
}
