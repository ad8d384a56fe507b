// Stand-in for the game's GlobalCategorySelector (only what the mods use).
using System.Collections.Generic;
using CardDatabase.DataAccess;
using UnityEngine;

namespace TPCI.Rainier.Features.DeckEditor
{
    public class GlobalCategorySelector : MonoBehaviour
    {
        public IEnumerable<GenericFilterTab<CardCategory>> AllTabs { get; set; }
        public CardCategory CurrentVal { get; set; }
    }
}
