// Stand-in for the game's ILogger (only what the mods use).
namespace SharedLogicUtils.source.Logging
{
    public interface ILogger
    {
    }
}
