// Stand-in for the game's ExpProgressView (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class ExpProgressView
{
    public LocText expText;
    public RectTransform progressBar;
    public LocText rankText;
}
