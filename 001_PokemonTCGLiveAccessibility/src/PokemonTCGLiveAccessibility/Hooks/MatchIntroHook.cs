/*
 * Speaks a summary of the versus screen once the game loads its match info. The postfix on
 * VersusScreenController.LoadMatchInfo builds up to four parts: the opponent's name, with rank in
 * ranked games; the opponent's catchphrase; the local player's rank; and the local player's
 * catchphrase. The parts are joined with ". " and spoken without interrupting. Catchphrases are
 * read from private LocText fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Localization;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class MatchIntroHook
    {
        private static SpeechEngine _speech;

        public static void Install(Harmony harmony, SpeechEngine speech)
        {
            _speech = speech;

            var target = AccessTools.Method(typeof(VersusScreenController), "LoadMatchInfo");
            if (target == null)
            {
                Log.Error("MatchIntroHook: VersusScreenController.LoadMatchInfo not found");
                return;
            }

            harmony.Patch(target, postfix: new HarmonyMethod(
                              AccessTools.Method(typeof(MatchIntroHook), nameof(LoadMatchInfo_Postfix))));
            Log.Info("MatchIntroHook installed");
        }

        private static void LoadMatchInfo_Postfix(VersusScreenController __instance)
        {
            if (_speech == null) return;
            // Exceptions are logged and swallowed, so a failed announcement never escapes into the
            // game's LoadMatchInfo.
            try { Announce(__instance); }
            catch (Exception e) { Log.Error("MatchIntroHook.Announce threw: " + e.Message); }
        }

        private static void Announce(VersusScreenController vs)
        {
            var pd = NetworkMatchController.playerDetails;
            // Needs details for both players. With fewer than two entries, nothing is announced.
            if (pd == null || pd.Length < 2) return;

            // Index 0 belongs to player 1, so isPlayer1 picks which entry is the local player.
            bool me = NetworkMatchController.isPlayer1;
            var mine = me ? pd[0] : pd[1];
            var opp = me ? pd[1] : pd[0];
            bool ranked = NetworkMatchController.gameplayType == MatchLogic.GameplayType.Ranked;

            var parts = new List<string>(4);

            string oppName = CleanName(opp?.playerName) ?? "Opponent";
            string oppRank = (ranked && opp != null) ? RankReader.StatusFor(opp.playerExp, opp.competitiveElo) : null;
            // For example, an opponent named "Sam" gives "Versus Sam" outside ranked play, and
            // "Versus Sam, " followed by the rank status in a ranked game.
            parts.Add(string.IsNullOrWhiteSpace(oppRank) ? $"Versus {oppName}" : $"Versus {oppName}, {oppRank}");

            string oppCatch = LocOf(Field<LocText>(vs, "opponentCatchphrase"));
            if (!string.IsNullOrWhiteSpace(oppCatch)) parts.Add(oppCatch);

            string myRank = (ranked && mine != null) ? RankReader.StatusFor(mine.playerExp, mine.competitiveElo) : null;
            if (!string.IsNullOrWhiteSpace(myRank)) parts.Add($"You, {myRank}");

            string myCatch = LocOf(Field<LocText>(vs, "playerCatchphrase"));
            if (!string.IsNullOrWhiteSpace(myCatch)) parts.Add(myCatch);

            string phrase = string.Join(". ", parts);
            _speech.Say(phrase, interrupt: false);
            Log.Info("Versus screen: " + phrase);
        }

        private static string CleanName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            int brace = raw.IndexOf('{');
            // Cuts the name at the first '{', so "Sam{x}" becomes "Sam". Only a null or whitespace
            // name returns null and falls back to "Opponent".
            return (brace >= 0 ? raw.Substring(0, brace) : raw).Trim();
        }

        private static string LocOf(LocText t)
        {
            string s = t != null ? t.CurrentText : null;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static T Field<T>(object instance, string name) where T : class
        {
            // Walks up the base types so fields declared on a parent class are found. Returns null
            // when no type declares the name or the value is not a T.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
