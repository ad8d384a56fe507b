// Stand-in for the game's SeasonEndRewardsSetter (only what the mods use).
using UnityEngine;
public class SeasonEndRewardsSetter : MonoBehaviour
{
    public ScreenOverlays screenOverlays;
}
