// Stand-in for the game's ReparentingCompletion (only what the mods use).
namespace TPCI.Rainier.Match.Cards
{
    public enum ReparentingCompletion
    {
        Confirm = 0,
        Cancel = 1,
    }
}
