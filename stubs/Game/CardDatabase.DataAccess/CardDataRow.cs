// Stand-in for the game's CardDataRow (only what the mods use).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<CardDataRow.ActionInfo> GetActionInfos() { return default; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsPokemonCard() { return default; }
        public int ArchetypeID { get; set; }
        public string LocalizedCardName { get; set; }
        public string CardID { get; set; }
        public class ActionInfo
        {
            public string Cost;
            public string Damage;
            public string LocalizedDescription;
            public string LocalizedName;
        }
    }
}
