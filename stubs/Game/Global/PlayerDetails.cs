// Stand-in for the game's PlayerDetails (only what the mods use).
public class PlayerDetails
{
    public uint competitiveElo;
    public uint playerExp;
    public string playerName;
}
