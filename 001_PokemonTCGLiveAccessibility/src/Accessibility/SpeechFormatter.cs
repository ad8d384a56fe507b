/*
 * Builds spoken item descriptions by joining a label, an optional detail and a position text
 * formatted from index and total, with StringTable.d() between the parts. When the detail is null
 * or empty, it and its separator are left out.
 */
using MelonLoader;
using UnityEngine;
using Localization2;

namespace Accessibility
{
    internal static class SpeechFormatter
    {
        public static string FormatWithDescription(string label, string description, int index, int total)
        {
            string text = string.Format(StringTable.bE(), index, total);
            if (!string.IsNullOrEmpty(description))
                return label + StringTable.d() + description + StringTable.d() + text;
            return label + StringTable.d() + text;
        }

        public static string FormatWithValue(string label, string currentValue, int index, int total)
        {
            string text = string.Format(StringTable.bE(), index, total);
            if (!string.IsNullOrEmpty(currentValue))
                return label + StringTable.d() + currentValue + StringTable.d() + text;
            return label + StringTable.d() + text;
        }
    }
}
