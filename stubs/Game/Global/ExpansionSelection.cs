// Stand-in for the game's ExpansionSelection (only what the mods use).
using UnityEngine;
public class ExpansionSelection : MonoBehaviour
{
    public string expansionId;
    private int ownedCollectionCount;
    private int maxCollectionCount;
}
