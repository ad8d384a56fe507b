// Stand-in for the game's RedeemedRank (only what the mods use).
using System.Runtime.CompilerServices;
public class RedeemedRank
{
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetHighestClaimedRewardsTier() { return highestClaimedTier; }
    public int highestClaimedTier = -1;
}
