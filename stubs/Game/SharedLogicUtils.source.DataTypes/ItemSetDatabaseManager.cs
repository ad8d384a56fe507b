// Stand-in for the game's ItemSetDatabaseManager (only what the mods use).
using System.Collections.Generic;
using UnityEngine;
namespace SharedLogicUtils.source.DataTypes
{
    public class ItemSetDatabaseManager : MonoBehaviour
    {
        public Dictionary<string, ItemSet> ItemSets;
    }
}
