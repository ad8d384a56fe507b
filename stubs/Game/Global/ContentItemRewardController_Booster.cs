// Stand-in for the game's ContentItemRewardController_Booster (only what the mods use).
using System.Collections.Generic;
public class ContentItemRewardController_Booster : ContentItemRewardController
{
    public int numberOfCards;
    private List<GrantedItem> cardsData = new List<GrantedItem>();
    private BoosterPackInteraction interaction;
}
