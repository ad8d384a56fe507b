// Stand-in for the game's MatchUserOperations (only what the mods use): the player's match operations.
using System.Runtime.CompilerServices;

namespace RainierClientSDK
{
    public static class MatchUserOperations
    {
        // Ending the turn hands it to the opponent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndTurn(string s, bool b)
        {
            var me = NetworkMatchController.currentMatchInfo?.myPlayerInfo;
            if (me != null) me.isMyTurn = false;
        }
    }
}
