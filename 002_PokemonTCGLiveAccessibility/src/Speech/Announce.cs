namespace PokemonTCGLiveAccessibility.Speech
{
    /// <summary>
    /// Shared composition for menu lists: item name, its description or current value
    /// (when given), and the "N of M" position.
    /// </summary>
    internal static class Announce
    {
        /// <summary>
        /// index is printed as given, so callers pass a 1-based index; e.g. ("Deck", null, 2, 5)
        /// gives "Deck, 2 of 5".
        /// </summary>
        public static string Item(string name, string description, int index, int total)
        {
            string pos = $"{index} of {total}";
            return string.IsNullOrEmpty(description) ? $"{name}, {pos}" : $"{name}, {description}, {pos}";
        }

        /// <summary>
        /// Same layout as Item; ("Volume", "80", 1, 3) gives "Volume, 80, 1 of 3".
        /// </summary>
        public static string Option(string name, string currentValue, int index, int total)
        {
            string pos = $"{index} of {total}";
            return string.IsNullOrEmpty(currentValue) ? $"{name}, {pos}" : $"{name}, {currentValue}, {pos}";
        }
    }
}
