// Stand-in for the game's ICardClickListener (only what the mods use).

namespace TPCI.Rainier.Match.Cards
{
    public interface ICardClickListener
    {
        void OnCardClicked(Card3D card, bool b);
    }
}
