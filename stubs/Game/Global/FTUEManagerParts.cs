// Stand-in for the game's FTUEManagerParts (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
using TPCI.Localization;
public class FTUEManagerParts : MonoBehaviour
{
    public GameObject battleCanvas;
    public LocText battleCountText;
    public LocText battleText;
    public Button playButton;
    public Button skipAllButton;
    public Button skipThisButton;
}
