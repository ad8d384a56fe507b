// Stand-in for the game's RainierItems namespace: the mods import it but use none of its types.
namespace RainierItems
{
    internal static class NamespaceAnchor { }
}
