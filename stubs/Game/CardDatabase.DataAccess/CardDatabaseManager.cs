// Stand-in for the game's CardDatabaseManager (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Shared.Singletons;
namespace CardDatabase.DataAccess
{
    public class CardDatabaseManager : ManagerSingleton<CardDatabase.DataAccess.CardDatabaseManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public CardActionDataRow TryGetActionFromDatabase(int id) { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public CardDataRow TryGetCardFromDatabase(string cardId) { return default; }
    }
}
