// Stand-in for the game's CustomizationData (only what the mods use).
using SharedLogicUtils.source.DataTypes;
public class CustomizationData
{
    public int Cost;
    public CurrencyType currencyType;
    public string ID;
}
