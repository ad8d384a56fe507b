// Stand-in for the game's SingleTierCustomView (only what the mods use).
using UnityEngine;
using TPCI.Localization;
public class SingleTierCustomView : MonoBehaviour
{
    public LocText bottomMessageTxt;
    public LocText tierTxt;
}
