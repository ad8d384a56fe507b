// Stand-in for the game's FormatFlagsProvider (only what the mods use).
namespace CardDatabase.DataAccess.CardFormat
{
    public class FormatFlagsProvider
    {
        public CardFormatFlags ACESPEC;
        public CardFormatFlags ex;
        public CardFormatFlags EX;
        public CardFormatFlags GX;
        public CardFormatFlags MegaEvolutionEx;
        public CardFormatFlags TagTeam;
        public CardFormatFlags V;
        public CardFormatFlags VMAX;
        public CardFormatFlags VSTAR;
        public CardFormatFlags VUNION;
    }
}
