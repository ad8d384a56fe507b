// Stand-in for the game's ManagerSingleton (only what the mods use).
using UnityEngine;

namespace TPCI.Shared.Singletons
{
    public class ManagerSingleton<T> : MonoBehaviour where T : class
    {
        public static T instance { get; set; }
    }
}
