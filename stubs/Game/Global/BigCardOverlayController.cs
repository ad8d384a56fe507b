// Stand-in for the game's BigCardOverlayController (only what the mods use).
using UnityEngine;
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
public class BigCardOverlayController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void NextClicked() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PrevClicked() { }
    public ICardDataRow SelectedCard { get; set; }
    public ArchetypeDBCards SelectedStack { get; set; }
}
