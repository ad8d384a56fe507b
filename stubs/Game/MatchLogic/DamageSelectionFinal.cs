// Stand-in for the game's DamageSelectionFinal (only what the mods use).
namespace MatchLogic
{
    public class DamageSelectionFinal
    {
        public string entityID;
        public int newDamageCounters;
    }
}
