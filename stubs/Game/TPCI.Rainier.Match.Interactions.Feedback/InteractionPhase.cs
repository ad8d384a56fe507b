// Stand-in for the game's InteractionPhase (only what the mods use).

namespace TPCI.Rainier.Match.Interactions.Feedback
{
    public enum InteractionPhase
    {
    }
}
