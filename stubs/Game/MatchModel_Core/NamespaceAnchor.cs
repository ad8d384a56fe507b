// Stand-in for the game's MatchModel_Core namespace: the mods import it but use none of its types.
namespace MatchModel_Core
{
    internal static class NamespaceAnchor { }
}
