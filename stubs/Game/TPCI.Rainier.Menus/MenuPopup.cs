// Stand-in for the game's MenuPopup (declared so the namespace TPCI.Rainier.Menus exists for the mods' using).
namespace TPCI.Rainier.Menus
{
    public class MenuPopup : UnityEngine.MonoBehaviour { }
}
