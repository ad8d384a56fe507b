// Stand-in for the game's RainierManager (only what the mods use).
using UnityEngine;
public class RainierManager : MonoBehaviour
{
    public MainMenuController _mainMenuController;
}
