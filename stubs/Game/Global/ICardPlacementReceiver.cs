// Stand-in for the game's ICardPlacementReceiver (only what the mods use).
public interface ICardPlacementReceiver
{
}
