// Stand-in for the game's FriendDirectMatchContext (only what the mods use).
namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class FriendDirectMatchContext
    {
    }
}
