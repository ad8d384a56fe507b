using System.Text.RegularExpressions;

namespace PokemonTCGLiveAccessibility.Speech
{
    /// <summary>
    /// Cleans a string before it crosses into PRISM. Handles:
    ///
    ///   - Null/whitespace → null (meaning "don't speak")
    ///   - Rich text tags: &lt;color=#FF8888&gt;, &lt;size=120%&gt;, &lt;b&gt;, &lt;/color&gt;, etc.
    ///   - Localization debug markers such as "(Missing)&lt;...&gt;" that pad the real text.
    ///     We strip the marker and keep the rest; if nothing remains, the whole string
    ///     is dropped.
    ///   - Leading short language code wrappers like "(jp)" / "(de-r)"; strip them.
    /// </summary>
    internal static class TextProcessor
    {
        // "(Missing)<...>" — up to the first ">" so we capture only the opaque token,
        // not anything after it.
        private static readonly Regex MissingMarker = new Regex(
            @"\(Missing\)<[^>]*>",
            RegexOptions.Compiled);

        // "(Fallback)" marker.
        private static readonly Regex FallbackMarker = new Regex(
            @"\(Fallback\)",
            RegexOptions.Compiled);

        // "(<...>" leftover wrapper without matching close — strip opening paren + id.
        private static readonly Regex DebugIdWrap = new Regex(
            @"\(<[^>]*>",
            RegexOptions.Compiled);

        // Leading language code: "(jp)", "(de-r)", "(th)".
        private static readonly Regex LeadingLangTag = new Regex(
            @"^\([a-z]{2,5}\)",
            RegexOptions.Compiled);

        // Generic Unity rich-text tag: <tag=value>, </tag>, <tag>.
        private static readonly Regex RichText = new Regex(
            @"<[^<>]+>",
            RegexOptions.Compiled);

        public static string Process(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            string s = text;

            // Runs first so a string holding only the marker returns null before the other passes
            // can turn it into something else.
            if (MissingMarker.IsMatch(s))
            {
                // If the only thing in the string is "(Missing)<...>", nothing should be
                // spoken — drop the whole string.
                string withoutMarker = MissingMarker.Replace(s, "").Trim();
                if (string.IsNullOrWhiteSpace(withoutMarker)) return null;
                s = withoutMarker;
            }

            s = FallbackMarker.Replace(s, "");
            // Must run before RichText, which would otherwise remove the "<...>" and leave a stray
            // "(".
            s = DebugIdWrap.Replace(s, "");
            // Anchored to the start, so it only fires if the earlier passes left the tag first;
            // leading spaces stop it.
            s = LeadingLangTag.Replace(s, "");
            s = RichText.Replace(s, "");

            s = s.Trim();
            // Null means "don't speak"; Say relies on this to skip empty output.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
    }
}
