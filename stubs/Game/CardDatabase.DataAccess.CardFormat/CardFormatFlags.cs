// Stand-in for the game's CardFormatFlags (only what the mods use).
using System;
namespace CardDatabase.DataAccess.CardFormat
{
    [Flags] public enum CardFormatFlags {  }
}
