// Stand-in for the game's BnbDataManager (only what the mods use).
using System.Collections.Generic;
using UnityEngine;

namespace _Rainier.Features.BuildAndBattle
{
    public class BnbDataManager : MonoBehaviour
    {
        public int eventMatchCount;
        public List<object> matchResults;
    }
}
