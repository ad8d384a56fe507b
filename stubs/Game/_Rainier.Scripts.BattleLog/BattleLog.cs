// Stand-in for the game's BattleLog (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace _Rainier.Scripts.BattleLog
{
    public class BattleLog : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddMainEntries(IEnumerable<IBattleLogMainEntryData> newMainEntries) { }
    }
}
