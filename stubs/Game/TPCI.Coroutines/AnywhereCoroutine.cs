// Stand-in for the game's AnywhereCoroutine (only what the mods use).
using UnityEngine;

namespace TPCI.Coroutines
{
    public class AnywhereCoroutine : MonoBehaviour
    {
        public static AnywhereCoroutine Instance { get; set; }
        public MonoBehaviour unmanaged => this;
    }
}
