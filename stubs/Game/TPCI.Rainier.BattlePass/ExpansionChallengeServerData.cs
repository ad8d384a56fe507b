// Stand-in for the game's ExpansionChallengeServerData (only what the mods use).

namespace TPCI.Rainier.BattlePass
{
    public class ExpansionChallengeServerData
    {
        public RedeemedRank highestRedeemedRank;
        public int highestUnlockedRank;
    }
}
