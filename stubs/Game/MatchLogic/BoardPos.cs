// Stand-in for the game's BoardPos (only what the mods use).
namespace MatchLogic
{
    // A zone of one player's side; equal when both parts are.
    public struct BoardPos
    {
        public TPCI.Rainier.Match.Cards.PlayerPos pos;
        public RainierClientSDK.PlayerID player;
    }
}
