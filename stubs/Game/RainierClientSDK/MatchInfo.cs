// Stand-in for the game's MatchInfo (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MatchLogic;
namespace RainierClientSDK
{
    public class MatchInfo
    {
        public PlayerInfo myPlayerInfo;
        public bool sendingMsg;
        [MethodImpl(MethodImplOptions.NoInlining)] public object GetAction(string actionGUID) { return actionGUID != null && actions.TryGetValue(actionGUID, out var a) ? a : null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public List<CardEntity> GetMatchEntities(BoardPos pos) { return matchEntities.TryGetValue(pos, out var l) ? l : new List<CardEntity>(); }
        // The networked entities of each board zone.
        public Dictionary<BoardPos, List<CardEntity>> matchEntities = new Dictionary<BoardPos, List<CardEntity>>();
        public Dictionary<string, object> actions = new Dictionary<string, object>();
    }
}
