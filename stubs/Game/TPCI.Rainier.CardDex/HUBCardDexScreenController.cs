// Stand-in for the game's HUBCardDexScreenController (only what the mods use).
using UnityEngine;

namespace TPCI.Rainier.CardDex
{
    public class HUBCardDexScreenController : MonoBehaviour
    {
        public static string LoadedSeriesId { get; set; }
        public static string LoadedSetId { get; set; }
    }
}
