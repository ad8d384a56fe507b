/*
 * Speaks the mulligan reveal when the game opens its mulligan overlay. A Harmony postfix on the
 * first declared Open with at least three parameters builds a heading, a sentence saying who
 * mulliganed and how many times, and one entry per mulligan listing its card names. It says them
 * as one interrupting announcement and also logs them. Card names come from the scene's
 * MatchManager, one entity id at a time. Any exception is logged instead of reaching the game.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// Screenreader handler for the mulligan reveal ("X had to mulligan") popup.
    ///
    /// Patches MulliganDisplayOverlay.Open.  We don't go through the router's
    /// screen-stack machinery — the overlay closes on its own — we just speak
    /// the announcement.
    ///
    /// Card names are resolved from entity ids via
    /// MatchManager.TryGetCardNameFromEntityID; when none can be resolved the
    /// mulligan is announced as hidden.
    /// </summary>
    internal static class MulliganRevealScreen
    {
        /// <summary>
        /// Set by Install. The postfix returns early while this is null.
        /// </summary>
        private static ScreenRouter _router;

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            _router = router;

            try
            {
                var openMethod = AccessTools.GetDeclaredMethods(typeof(MulliganDisplayOverlay))
                    .FirstOrDefault(m => m.Name == "Open" && m.GetParameters().Length >= 3);
                if (openMethod == null)
                {
                    Log.Error("MulliganRevealScreen: MulliganDisplayOverlay.Open(...) not found");
                    return;
                }
                harmony.Patch(openMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MulliganRevealScreen),
                        nameof(Open_Postfix))));
                Log.Info("MulliganRevealScreen installed");
            }
            catch (System.Exception e)
            {
                Log.Error("MulliganRevealScreen.Install threw: " + e.Message);
            }
        }

        private static void Open_Postfix(string playerName, List<MulliganController.Mulligan> mulligans)
        {
            if (_router == null || mulligans == null) return;
            try
            {
                int count = mulligans.Count;
                string who = string.IsNullOrWhiteSpace(playerName) ? "A player" : Titleize(playerName);

                var parts = new List<string>();
                parts.Add("Mulligans");
                // For example, "ASH" with 2 mulligans gives "Ash had to take 2 mulligans before
                // drawing a Basic Pokémon".
                parts.Add($"{who} had to take {count} mulligan{(count == 1 ? "" : "s")} before drawing a Basic Pokémon");
                for (int i = 0; i < mulligans.Count; i++)
                {
                    var names = ResolveNames(mulligans[i]);
                    // Entries are numbered only when there is more than one, for example "Mulligan
                    // 2: " followed by the names.
                    string prefix = count > 1 ? $"Mulligan {i + 1}: " : "";
                    parts.Add(names.Count > 0
                        ? prefix + string.Join(", ", names)
                        : prefix + "cards hidden");
                }

                _router.Speech.Say(string.Join(". ", parts), interrupt: true);
                // The log line resolves every name a second time.
                Log.Info($"Mulligan reveal: player='{playerName}' count={count} cards=[{string.Join(" | ", mulligans.Select(m => string.Join(",", ResolveNames(m))))}]");
            }
            catch (System.Exception e)
            {
                Log.Error("MulliganRevealScreen.Open_Postfix threw: " + e.Message);
            }
        }

        private static List<string> ResolveNames(MulliganController.Mulligan m)
        {
            var names = new List<string>();
            // A null mulligan, a missing id list or a missing MatchManager all give an empty list,
            // which is spoken as "cards hidden".
            if (m?.cardEntityIds == null) return names;
            var matchManager = MatchManager.GetInstanceFromScene();
            if (matchManager == null) return names;

            foreach (var id in m.cardEntityIds)
            {
                if (string.IsNullOrEmpty(id)) continue;
                try
                {
                    // An exception for one id is swallowed, so the remaining ids still resolve.
                    if (matchManager.TryGetCardNameFromEntityID(id, out string canonical, true) &&
                        !string.IsNullOrWhiteSpace(canonical))
                    {
                        names.Add(canonical);
                    }
                }
                catch { }
            }
            return names;
        }

        private static string Titleize(string s)
        {
            s = s.Trim();
            // Names of three characters or fewer, and any name that is not all capitals, are kept
            // as they are. For example, "MISTY" becomes "Misty", while "ASH" and "Misty" are
            // unchanged.
            if (s.Length <= 3) return s;
            if (s.ToUpperInvariant() != s) return s; // not all caps — leave alone
            return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }
    }
}
