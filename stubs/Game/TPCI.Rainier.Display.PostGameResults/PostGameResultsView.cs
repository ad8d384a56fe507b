// Stand-in for the game's PostGameResultsView (declared so the namespace TPCI.Rainier.Display.PostGameResults exists for the mods' using).
namespace TPCI.Rainier.Display.PostGameResults
{
    public class PostGameResultsView : UnityEngine.MonoBehaviour { }
}
