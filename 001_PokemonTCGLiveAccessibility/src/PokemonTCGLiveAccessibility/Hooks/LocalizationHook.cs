/*
 * Caches every non-empty string returned by the game's LocalizationManager.GetString(string),
 * keyed by resource id. Get checks that cache first, then falls back to a live call on the manager
 * instance. The installed postfix caches the live result too.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class LocalizationHook
    {
        private static readonly ConcurrentDictionary<string, string> _cache =
            new ConcurrentDictionary<string, string>();

        internal static bool DebugLogResolutions = false;
        private static SpeechEngine _speech;

        public static void Install(Harmony harmony, SpeechEngine speech)
        {
            _speech = speech;

            var target = AccessTools.Method(typeof(TPCI.Localization.LocalizationManager),
                                            nameof(TPCI.Localization.LocalizationManager.GetString),
                                            new[] { typeof(string) });
            if (target == null)
            {
                Log.Error("LocalizationHook: could not resolve LocalizationManager.GetString(string)");
                return;
            }

            var post = new HarmonyMethod(
                AccessTools.Method(typeof(LocalizationHook), nameof(GetString_Postfix)));
            harmony.Patch(target, postfix: post);

            Log.Info("LocalizationHook installed");
        }

        public static string Get(string resourceId)
        {
            // Returns null for a null or empty id, and for any lookup that yields an empty string,
            // so callers only need to test for null.
            if (string.IsNullOrEmpty(resourceId)) return null;
            if (_cache.TryGetValue(resourceId, out string cached)) return cached;

            string live = TPCI.Localization.LocalizationManager.Instance?.GetString(resourceId);
            // Only reached on a cache miss; when the patch is installed, this live call also fills
            // the cache through the postfix.
            if (!string.IsNullOrEmpty(live)) return live;
            return null;
        }

        private static void GetString_Postfix(string resourceID, string __result)
        {
            if (string.IsNullOrEmpty(resourceID) || string.IsNullOrEmpty(__result)) return;
            // A later resolution of the same id overwrites the earlier one, so each id keeps its
            // most recent text.
            _cache[resourceID] = __result;
            if (DebugLogResolutions) Log.Info($"loc: {resourceID} = {__result}");
        }
    }
}
