// Stand-in for the game's GameClientMode namespace: the mods import it but use none of its types.
namespace GameClientMode
{
    internal static class NamespaceAnchor { }
}
