// Stand-in for the game's MatchManager (only what the mods use).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.CompilerServices;
using MatchLogic;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using TPCI.Rainier.Match.Targeting;
public class MatchManager : MonoBehaviour
{
    // The card owner (active spot, bench, hand, ...) of each board zone.
    public Dictionary<BoardPos, BaseCardOwner> owners = new Dictionary<BoardPos, BaseCardOwner>();
    [MethodImpl(MethodImplOptions.NoInlining)] public Card3D GetCard(string entityID, BoardPos pos = default(BoardPos), int index = -1, bool b1 = true, bool b2 = false)
        => owners.Values.SelectMany(o => o.GetOwnedCards()).FirstOrDefault(c => c != null && c.entityID == entityID);
    [MethodImpl(MethodImplOptions.NoInlining)] public static MatchManager GetInstanceFromScene() { return FindAnyObjectByType<MatchManager>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public BaseCardOwner GetOwnerForBoardPos(BoardPos pos) { return owners.TryGetValue(pos, out var o) ? o : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TryGetCardNameFromEntityID(string entityID, out string name, bool b) { var c = GetCard(entityID); name = c?.cardDataRow?.LocalizedCardName ?? c?.cardInfo?.cardName; return name != null; }
    public CardTargetingHandler TargetingHandler { get; set; }
    public AttackOverlay attackOverlay;
    public CentralMessageBar MessageBarScreenSpace { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartGame() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadEndBattleScreen() { }
}
