// Stand-in for the game's ExpansionChallengeServerData (only what the mods use).


namespace TPCI.Rainier.BattlePass
{
    public class ExpansionChallengeServerData
    {
        public Unk_RedeemedRank highestRedeemedRank;
        public int highestUnlockedRank;
    }
}
