// Stand-in for the game's CardFormatManager (only what the mods use).
using UnityEngine;
using CardDatabase.DataAccess.CardFormat;
namespace CardDatabase.DataAccess
{
    public class CardFormatManager : MonoBehaviour
    {
        public FormatFlagsProvider FormatFlagsProvider { get; set; }
    }
}
