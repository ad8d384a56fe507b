// Stand-in for the game's ContentItemRewardController_Booster (only what the mods use).
public class ContentItemRewardController_Booster : ContentItemRewardController
{
    public int numberOfCards;
}
