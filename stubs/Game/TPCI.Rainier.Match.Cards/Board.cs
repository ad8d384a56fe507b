// Stand-in for the game's Board (only what the mods use).
using System.Runtime.CompilerServices;
using MatchLogic;
using RainierClientSDK;

namespace TPCI.Rainier.Match.Cards
{
    public class Board
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static BoardPos GetBoardPos(PlayerPos pos, PlayerID player) => new BoardPos { pos = pos, player = player };
    }
}
