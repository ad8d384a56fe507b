// Stand-in for the game's HUBExpansionChallengeScreenController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using TPCI.Rainier.BattlePass;
public class HUBExpansionChallengeScreenController : MonoBehaviour
{
    public BattlePassBuilder builder;
    public ExpProgressView exp;
    public ExpansionChallengeHeaderView header;
    public DailyQuestsController quests;
    public ExpansionChallengeServerData serverData;
    public ExpansionChallengeTiersController tiers;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnActivate() { gameObject.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeactivate() { gameObject.SetActive(false); }
}
