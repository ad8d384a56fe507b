// Stand-in for the game's BnbDataManager (only what the mods use).
using System.Collections.Generic;
using TPCI.Shared.Singletons;

namespace _Rainier.Features.BuildAndBattle
{
    public class BnbDataManager : ManagerSingleton<BnbDataManager>
    {
        public int eventMatchCount;
        public List<object> matchResults = new List<object>();
    }
}
