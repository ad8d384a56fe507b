// Stand-in for the game's TierRewardController (only what the mods use).
using UnityEngine.UI;
public class TierRewardController
{
    public Button RewardButton;
}
