// Stand-in for the game's ExpansionChallengeHeaderView (only what the mods use).
using UnityEngine;
public class ExpansionChallengeHeaderView
{
    public Component timeLeft;
}
