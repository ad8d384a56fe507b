// Stand-in for the game's ModalElementContainer (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using TPCI.Localization;
public class ModalElementContainer : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Close() { gameObject.SetActive(false); }
    public List<GameObject> CurrentOptions { get; set; } = new List<GameObject>();
    private LocText titleText;
    private LocText bodyText;
    private Button backgroundBlockerButton;
    private List<Button> bottomButtons = new List<Button>();
    private BlockerState backgroundBlockerState;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Open() { gameObject.SetActive(true); }
    public enum BlockerState { BlockOnly = 0, BlockAndClosesOnClick = 1 }
}
