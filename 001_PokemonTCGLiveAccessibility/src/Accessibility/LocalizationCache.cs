/*
 * Remembers every non-empty string that LocalizationManager.GetString(string) returns, keyed by
 * resource ID, through a Harmony postfix, so GetCachedString can answer from memory. Until Apply
 * runs, the cache stays empty and every lookup goes to LocalizationManager.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using TPCI.Localization;

namespace Accessibility;

internal static class LocalizationCache
{
    private static SpeechEngine _speech;

    /// <summary>
    /// Concurrent so it can be written and read from different threads; a later result for the same
    /// key overwrites the earlier one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new ConcurrentDictionary<string, string>();

    internal static bool VerboseLogging = false;

    public static void Apply(Harmony harmony, SpeechEngine speech)
    {
        _speech = speech;

        var method = AccessTools.Method(typeof(LocalizationManager), nameof(LocalizationManager.GetString), new[] { typeof(string) });
        if (method == null)
        {
            FileLogger.LogError("[PTCGAccess] LocalizationCache: LocalizationManager.GetString not found.");
            return;
        }
        var postfix = new HarmonyMethod(AccessTools.Method(typeof(LocalizationCache), nameof(GetString_Postfix)));
        harmony.Patch(method, postfix: postfix);
        FileLogger.Log("[PTCGAccess] Patch: Localization cache.");
    }

    /// <summary>
    /// A null or empty key gives null. On a cache miss the live call also passes through the
    /// postfix, which fills the cache once the patch is applied. An empty live result becomes null.
    /// </summary>
    public static string GetCachedString(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        string cached;
        if (Cache.TryGetValue(key, out cached))
            return cached;
        var value = LocalizationManager.Instance?.GetString(key);
        if (!string.IsNullOrEmpty(value))
            return value;
        return null;
    }

    /// <summary>
    /// Harmony binds the original's argument by the parameter name resourceID, so the name must
    /// match.
    /// </summary>
    private static void GetString_Postfix(string resourceID, string __result)
    {
        if (string.IsNullOrEmpty(resourceID) || string.IsNullOrEmpty(__result))
            return;

        Cache[resourceID] = __result;
        if (VerboseLogging)
            FileLogger.Log($"[PTCGAccess] slow localization {resourceID}={__result}");
    }
}
