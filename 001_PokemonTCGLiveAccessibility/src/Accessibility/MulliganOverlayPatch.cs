/*
 * Hooks the mulligan overlay's open method through Harmony. After that method runs, each mulligan
 * hand's card names are gathered and joined into one string for the screen manager's Speech.A, and
 * a summary is logged. ApplyPatch must run first, because it stores the ScreenManager in the
 * static field the postfix reads; until then the postfix returns at once. Card names come from the
 * scene's MatchManager by entity ID, and player names written in all caps are turned into title
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Localization2;
using UnityEngine;

namespace Accessibility
{
    /// <summary>
    /// Accessibility for the mulligan result dialog shown at the start of a game.
    /// A postfix on the overlay's open method reads out each mulligan hand.
    /// </summary>
    internal static class MulliganOverlayPatch
    {
        private static ScreenManager screenManager;

        public static void ApplyPatch(HarmonyLib.Harmony harmony, ScreenManager handler)
        {
            screenManager = handler;
            try
            {
                // The open method is picked by name and must take at least three parameters.
                // FirstOrDefault takes the first declared overload that matches, and when none
                // does, an error is logged and nothing is patched.
                var openMethod = AccessTools.GetDeclaredMethods(typeof(MulliganDisplayOverlay))
                    .FirstOrDefault(method => method.Name == StringTable.oL() && method.GetParameters().Length >= 3);
                if (openMethod == null)
                {
                    FileLogger.LogError(StringTable.Co());
                    return;
                }

                harmony.Patch(openMethod,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(MulliganOverlayPatch), StringTable.CP())));
                FileLogger.Log(StringTable.Cp());
            }
            catch (Exception ex)
            {
                // A failure during lookup or patching is logged and swallowed, so the rest of
                // startup goes on without this hook.
                FileLogger.LogError(StringTable.CQ() + ex.Message);
            }
        }

        private static void Open_Postfix(string playerName, List<MulliganController.Mulligan> mulligans)
        {
            // Nothing is produced until ApplyPatch has stored a ScreenManager, or when the overlay
            // opens with no mulligan list.
            if (screenManager == null || mulligans == null)
            {
                return;
            }

            try
            {
                var handCount = mulligans.Count;
                var who = string.IsNullOrWhiteSpace(playerName) ? StringTable.Cq() : FormatPlayerName(playerName);

                // The third format argument depends only on whether there is exactly one hand.
                var parts = new List<string>
                {
                    StringTable.CR(),
                    string.Format(StringTable.Cr(), who, handCount,
                        handCount == 1 ? StringTable.R() : StringTable.CS()),
                };
                for (var i = 0; i < mulligans.Count; i++)
                {
                    var cards = GetCardNames(mulligans[i]);
                    // Hands are numbered only when there are several: with three hands, the second
                    // one gets i + 1 = 2. A single hand gets StringTable.R() as its label.
                    var label = handCount > 1 ? string.Format(StringTable.Cs(), i + 1) : StringTable.R();
                    // A hand whose IDs resolve to no names still adds its label plus fixed text,
                    // so every hand yields exactly one entry.
                    parts.Add(cards.Count > 0
                        ? label + string.Join(StringTable.d(), cards)
                        : label + StringTable.CT());
                }

                screenManager.Speech.A(string.Join(StringTable.m(), parts), true);
                // The log line calls GetCardNames again for each hand, so every entity ID is
                // resolved a second time.
                FileLogger.Log(string.Format(StringTable.Ct(), playerName, handCount,
                    string.Join(StringTable.CU(), mulligans.Select(mulligan => string.Join(StringTable.hQ(), GetCardNames(mulligan))))));
            }
            catch (Exception ex)
            {
                FileLogger.LogError(StringTable.Cu() + ex.Message);
            }
        }

        /// One mulligan hand: entity IDs resolved to card names.
        private static List<string> GetCardNames(MulliganController.Mulligan mulligan)
        {
            var names = new List<string>();
            // An empty list is returned instead of null, so callers can test Count without a null
            // check.
            if (mulligan?.cardEntityIds == null)
            {
                return names;
            }

            var match = MatchManager.GetInstanceFromScene();
            if (match == null)
            {
                return names;
            }

            // One variable is reused through ref across iterations. A name is added only when the
            // call returns true and the name is not blank.
            string name = null;
            foreach (var entityId in mulligan.cardEntityIds)
            {
                if (string.IsNullOrEmpty(entityId))
                {
                    continue;
                }

                // An exception on one entity skips only that card, and the rest of the hand is
                // still named.
                try
                {
                    if (match.TryGetCardNameFromEntityID(entityId, ref name, true) &&
                        !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
                catch
                {
                }
            }

            return names;
        }

        /// All-caps display names are turned into title case; names of three
        /// characters or fewer are left alone.
        private static string FormatPlayerName(string value)
        {
            // Trimming first makes the length and case checks ignore surrounding spaces.
            value = value.Trim();
            if (value.Length <= 3)
            {
                return value;
            }

            if (value.ToUpperInvariant() != value)
            {
                return value;
            }

            // Only the first character is raised and the rest lowered. For example, "PLAYER ONE"
            // becomes "Player one", "PlayerOne" is returned unchanged because it is not all caps,
            // and "BOB" stays as it is because it is only three characters long.
            return char.ToUpperInvariant(value[0]) + value.Substring(1).ToLowerInvariant();
        }
    }
}
