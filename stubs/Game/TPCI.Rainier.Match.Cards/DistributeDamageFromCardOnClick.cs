// Stand-in for the game's DistributeDamageFromCardOnClick (only what the mods use).
namespace TPCI.Rainier.Match.Cards
{
    public class DistributeDamageFromCardOnClick : IOverrideCardClickListener
    {
        public ReparentDamageController controller;
        public void OnCardClicked(Card3D card, bool b)
        {
            if (controller != null) controller.CurrentDistributingEndpoint = new DistributingEndpoint { EndpointID = card.entityID };
        }
    }
}
