// Stand-in for the game's SmallList (only what the mods use).
namespace EnhancedUI
{
    public class SmallList<T>
    {
        public int Count;
        public T[] data;
    }
}
