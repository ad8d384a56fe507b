// Stand-in for the game's MainMenuNavigation (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier
{
    public class MainMenuNavigation
    {
        public Component currentScreen;
    }
}
