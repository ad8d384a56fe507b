// Stand-in for the game's CardDatabaseManager (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TPCI.Shared.Singletons;
namespace CardDatabase.DataAccess
{
    public class CardDatabaseManager : ManagerSingleton<CardDatabase.DataAccess.CardDatabaseManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public CardActionDataRow TryGetActionFromDatabase(int id) { return actions.TryGetValue(id, out var a) ? a : null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public CardDataRow TryGetCardFromDatabase(string cardId) { return cardId != null && cards.TryGetValue(cardId, out var c) ? c : null; }
        public Dictionary<string, CardDataRow> cards = new Dictionary<string, CardDataRow>();
        public Dictionary<int, CardActionDataRow> actions = new Dictionary<int, CardActionDataRow>();
    }
}
