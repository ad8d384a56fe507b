// Stand-in for the game's PreviousElementData (only what the mods use).
using System.Collections.Generic;
using UnityEngine.UI;
public class PreviousElementData
{
    public List<Selectable> elements;
    public bool isOverlay;
}
