/*
 * Turns raw UI text into speech text through a fixed chain of regular-expression passes. Text
 * matched by the three strip patterns is removed, tags matched by two tag patterns are replaced
 * with names looked up in PrefixNames, TagNames or by key prefix, and matches of SeparatorRegex
 * are replaced before trimming. The regexes and both dictionaries are static and built once when
 * the type is first used. NormalizeSpeechText returns null rather than an empty string whenever
 * nothing speakable remains.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Localization2;

namespace Accessibility
{
    internal static class TextNormalizer
    {
        /// <summary>
        /// The patterns come from StringTable and are compiled during type initialization; an
        /// invalid pattern would make the first use of TextNormalizer throw a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Regex OptionalStripRegex = new Regex(StringTable.bn(), RegexOptions.Compiled);
        private static readonly Regex StripRegexA = new Regex(StringTable.bO(), RegexOptions.Compiled);
        private static readonly Regex StripRegexB = new Regex(StringTable.bo(), RegexOptions.Compiled);
        private static readonly Regex StripRegexC = new Regex(StringTable.bP(), RegexOptions.Compiled);
        private static readonly Regex CleanupRegex = new Regex(StringTable.bp(), RegexOptions.Compiled);
        private static readonly Regex PrefixTagRegex = new Regex(StringTable.bQ(), RegexOptions.Compiled);
        private static readonly Regex LookupTagRegex = new Regex(StringTable.bq(), RegexOptions.Compiled);
        private static readonly Regex SeparatorRegex = new Regex(StringTable.bR(), RegexOptions.Compiled);
        /// <summary>
        /// Keys compare case-insensitively here, for the exact lookup in ResolveSymbol that runs
        /// before the prefix fallback. Index initializers assign through the indexer, so a repeated
        /// key overwrites the earlier entry instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, string> PrefixNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.aB()] = StringTable.z(),
            [StringTable.ab()] = StringTable.u(),
            [StringTable.aC()] = StringTable.V(),
            [StringTable.ac()] = StringTable.v(),
            [StringTable.aD()] = StringTable.X(),
            [StringTable.ad()] = StringTable.y(),
            [StringTable.aE()] = StringTable.x(),
            [StringTable.ae()] = StringTable.W(),
            [StringTable.aF()] = StringTable.Z(),
            [StringTable.af()] = StringTable.Y(),
            [StringTable.aG()] = StringTable.w()
        };
        /// <summary>
        /// Uses the default case-sensitive comparer, unlike PrefixNames, so a tag captured by
        /// LookupTagRegex must match a key exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, string> TagNames = new Dictionary<string, string>
        {
            [StringTable.br()] = StringTable.z(),
            [StringTable.bS()] = StringTable.u(),
            [StringTable.bs()] = StringTable.V(),
            [StringTable.bT()] = StringTable.v(),
            [StringTable.bt()] = StringTable.X(),
            [StringTable.bU()] = StringTable.y(),
            [StringTable.bu()] = StringTable.x(),
            [StringTable.bV()] = StringTable.W(),
            [StringTable.bv()] = StringTable.Z(),
            [StringTable.bW()] = StringTable.Y(),
            [StringTable.bw()] = StringTable.w(),
            [StringTable.bX()] = StringTable.ag(),
            [StringTable.ah()] = StringTable.ah(),
            [StringTable.aK()] = StringTable.aK(),
            [StringTable.aL()] = StringTable.bJ(),
            [StringTable.aM()] = StringTable.bj(),
            [StringTable.bx()] = StringTable.aN(),
            [StringTable.bY()] = StringTable.aO(),
            [StringTable.by()] = StringTable.aP()
        };

        /// <summary>
        /// Returns null for null, empty or whitespace input and whenever the passes leave only
        /// whitespace, so SpeechEngine.Speak can skip the message with a single null-or-empty test.
        /// </summary>
        public static string NormalizeSpeechText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            string text = raw;
            // This pass is conditional: if removing its matches leaves only whitespace, the whole
            // message counts as unspeakable and null is returned before any other pass runs.
            if (OptionalStripRegex.IsMatch(text))
            {
                string stripped = OptionalStripRegex.Replace(text, StringTable.R()).Trim();
                if (string.IsNullOrWhiteSpace(stripped))
                    return null;
                text = stripped;
            }
            text = StripRegexA.Replace(text, StringTable.R());
            text = StripRegexB.Replace(text, StringTable.R());
            text = StripRegexC.Replace(text, StringTable.R());
            // Tag replacement runs after stripping and before cleanup, so the cleanup and
            // separator passes also see the names and padding inserted here.
            text = PrefixTagRegex.Replace(text, (Match match) => Pad(ResolveSymbol(match.Groups[StringTable.Dm()].Value)));
            // Unknown lookup tags resolve to StringTable.R(), which is then padded like any other
            // name.
            text = LookupTagRegex.Replace(text, (Match match) => Pad(TagNames.TryGetValue(match.Groups[1].Value, out string name) ? name : StringTable.R()));
            text = CleanupRegex.Replace(text, StringTable.R());
            text = SeparatorRegex.Replace(text, StringTable.G());
            text = text.Trim();
            if (!string.IsNullOrWhiteSpace(text))
                return text;
            return null;
        }

        /// <summary>
        /// Puts StringTable.G() on both sides of a resolved name so it cannot fuse with
        /// neighbouring words; an empty value yields a single StringTable.G(), so the tag's place
        /// still holds one.
        /// </summary>
        private static string Pad(string value)
        {
            if (value.Length <= 0)
                return StringTable.G();
            return StringTable.G() + value + StringTable.G();
        }

        /// <summary>
        /// An exact case-insensitive match in PrefixNames wins; otherwise the lowercased key goes
        /// to MatchByPrefix, and if that also finds nothing the result is StringTable.R().
        /// </summary>
        private static string ResolveSymbol(string key)
        {
            if (PrefixNames.TryGetValue(key, out string name))
                return name;
            return MatchByPrefix(key.ToLowerInvariant()) ?? StringTable.R();
        }

        /// <summary>
        /// Tests prefixes in a fixed order and returns the name for the first one the key starts
        /// with, so when one prefix begins with another, the one tested earlier wins. The key
        /// arrives lowercased from ResolveSymbol, and null means no prefix matched.
        /// </summary>
        private static string MatchByPrefix(string key)
        {
            string text;
            if (key.StartsWith(StringTable.bi()))
            {
                text = StringTable.ah();
            }
            else if (key.StartsWith(StringTable.ag()))
            {
                text = StringTable.ag();
            }
            else if (key.StartsWith(StringTable.an()))
            {
                text = StringTable.aO();
            }
            else if (key.StartsWith(StringTable.ak()))
            {
                text = StringTable.bJ();
            }
            else if (key.StartsWith(StringTable.al()))
            {
                text = StringTable.bj();
            }
            else if (key.StartsWith(StringTable.am()))
            {
                text = StringTable.aN();
            }
            else if (key.StartsWith(StringTable.aj()))
            {
                text = StringTable.aK();
            }
            else if (key.StartsWith(StringTable.bK()))
            {
                text = StringTable.aP();
            }
            else if (key.StartsWith(StringTable.bk()))
            {
                text = StringTable.bL();
            }
            else if (key.StartsWith(StringTable.bl()))
            {
                text = StringTable.bM();
            }
            else if (key.StartsWith(StringTable.bm()))
            {
                text = StringTable.bN();
            }
            else
            {
                text = null;
            }
            return text;
        }
    }
}
