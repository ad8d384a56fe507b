// Stand-in for the game's CardStubParts (only what the mods use).
using UnityEngine;
using UnityEngine.UI;
public class CardStubParts : MonoBehaviour
{
    public Button CardButton;
}
