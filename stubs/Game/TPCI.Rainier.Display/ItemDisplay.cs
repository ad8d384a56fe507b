// Stand-in for the game's ItemDisplay (declared so the namespace TPCI.Rainier.Display exists for the mods' using).
namespace TPCI.Rainier.Display
{
    public class ItemDisplay : UnityEngine.MonoBehaviour { }
}
