// Stand-in for the game's ExpansionChallengeHeaderView (only what the mods use).
public class ExpansionChallengeHeaderView
{
    public TimeLeftDisplay timeLeft;
}
