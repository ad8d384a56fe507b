// Stand-in for the game's ClickReleaseAutoPlacementInitiator (only what the mods use).


namespace TPCI.Rainier.Match.Targeting
{
    public class ClickReleaseAutoPlacementInitiator : ICardTargetInitiator
    {
        public static ClickReleaseAutoPlacementInitiator ReusableInitiator;
    }
}
