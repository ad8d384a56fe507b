// Stand-in for the game's MainMenuController (only what the mods use).
using System.Runtime.CompilerServices;
using TPCI.Rainier;
public class MainMenuController
{
    public MainMenuNavigation_P navigation;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenPlayScreen() { }
}
