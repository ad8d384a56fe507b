// Stand-in for the game's HUBExpansionChallengeScreenController (only what the mods use).
using UnityEngine;
using TPCI.Rainier.BattlePass;
public class HUBExpansionChallengeScreenController : MonoBehaviour
{
    public BattlePassBuilder builder;
    public ExpProgressView exp;
    public ExpansionChallengeHeaderView header;
    public DailyQuestsController quests;
    public ExpansionChallengeServerData serverData;
    public ExpansionChallengeTiersController tiers;
}
