// Stand-in for the game's PlayerInfo (only what the mods use).
public class PlayerInfo
{
    public bool isMyTurn;
}
