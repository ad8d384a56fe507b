// Stand-in for the game's GrantedItem (only what the mods use).
public class GrantedItem
{
    public string clientId;
    public bool isNewCard;
}
