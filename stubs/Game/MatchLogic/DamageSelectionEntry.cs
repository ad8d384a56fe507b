// Stand-in for the game's DamageSelectionEntry (only what the mods use).
namespace MatchLogic
{
    public class DamageSelectionEntry
    {
    }
}
