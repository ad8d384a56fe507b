// Stand-in for the game's ColorGroupObjects (only what the mods use).
using UnityEngine;
using UnityEngine.UI;

namespace TPCI.Avatar.Customizations
{
    public class ColorGroupObjects
    {
        public GameObject _localGameObject;
        public ScrollRect _localScrollRect;
    }
}
