// Stand-in for the game's MainMenuNavigation_P (only what the mods use).

namespace TPCI.Rainier
{
    public class MainMenuNavigation_P : MainMenuNavigation
    {
    }
}
