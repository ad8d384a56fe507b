// Stand-in for the game's CardDexScrollerController (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class CardDexScrollerController : MonoBehaviour
    {
        private int numColumns = 4;
    }
}
