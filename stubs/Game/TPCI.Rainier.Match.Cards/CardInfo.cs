// Stand-in for the game's CardInfo (only what the mods use).
using System.Collections.Generic;
using MatchLogic;

namespace TPCI.Rainier.Match.Cards
{
    public class CardInfo
    {
        public List<StatusEffect> allStatusEffects;
        public List<CardEntity> attachedEnergy;
        public List<CardEntity> attachedPokemon;
        public List<CardEntity> attachedTools;
        public CardFormat cardFormat;
        public string cardName;
        public CardSource cardSource;
        public object cardStage;
        public List<object> cardTyping;
        public int damageCounters;
        public bool isEnergy;
        public bool isPokemon;
        public int resistanceAmount;
        public List<object> resistanceTyping;
        public int retreatCost;
        public int totalHP;
        public int weaknessAmount;
        public List<object> weaknessTyping;
        public List<BoardPos> placeableBoardPos = new List<BoardPos>();
        public List<string> attachableEntities = new List<string>();
    }
}
