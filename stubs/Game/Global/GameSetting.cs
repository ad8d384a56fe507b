// Stand-in for the game's GameSetting (only what the mods use).
public class GameSetting<T>
{
    public T Value { get; set; }
}
