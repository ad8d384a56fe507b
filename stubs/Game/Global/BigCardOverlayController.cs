// Stand-in for the game's BigCardOverlayController (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess;
public class BigCardOverlayController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void NextClicked() { if (index < stacks.Count - 1) { SelectedStack = stacks[++index]; SelectedCard = SelectedStack?.GetPreferredDisplayCard(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PrevClicked() { if (index > 0 && index <= stacks.Count) { SelectedStack = stacks[--index]; SelectedCard = SelectedStack?.GetPreferredDisplayCard(); } }
    public ICardDataRow SelectedCard { get; set; }
    public ArchetypeDBCards SelectedStack { get; set; }
    public List<ArchetypeDBCards> stacks = new List<ArchetypeDBCards>();
    public int index;
}
