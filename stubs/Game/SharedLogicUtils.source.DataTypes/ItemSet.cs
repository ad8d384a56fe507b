// Stand-in for the game's ItemSet (only what the mods use).
namespace SharedLogicUtils.source.DataTypes
{
    public class ItemSet
    {
        public string nameLocId;
    }
}
