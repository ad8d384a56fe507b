// Stand-in for the game's CardDataRow (only what the mods use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CardDatabase.DataAccess.CardFormat;
namespace CardDatabase.DataAccess
{
    public class CardDataRow : CardDatabase.DataAccess.ICardDataRow
    {
        public object CardStage;
        public string CardTyping;
        public CardCategory Category;
        public int HP;
        public string ResistanceAmount;
        public string ResistanceType;
        public int RetreatCost;
        public string WeaknessAmount;
        public string WeaknessType;
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<CardDataRow.ActionInfo> GetActionInfos() { return actionInfos; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsPokemonCard() { return Category != CardCategory.Trainer && Category != CardCategory.Energy_Card; }
        public int ArchetypeID { get; set; }
        public string LocalizedCardName { get; set; }
        public string CardID { get; set; }
        public CardFormatFlags CardFormatFlags { get; set; }
        public string CardSetID { get; set; }
        public CardVariant CardVariant { get; set; }
        public string DisplayCardNumber { get; set; }
        public Rarity Rarity { get; set; }
        public List<ActionInfo> actionInfos = new List<ActionInfo>();
        public class ActionInfo
        {
            public string Cost;
            public string Damage;
            public string LocalizedDescription;
            public string LocalizedName;
        }
    }
}
