// Stand-in for the game's LocParams (only what the mods use).
public class LocParams
{
}
