// Stand-in for the game's MenuGroup (only what the mods use).
using UnityEngine;
public class MenuGroup : MonoBehaviour
{
    public bool IsOpen => gameObject.activeInHierarchy;
}
