/*
 * Announces ranked progress from the game's rank animation controller. A postfix on AnimateToExp
 * speaks the points gained and the new total, interrupting other speech. A postfix on Play speaks
 * the controller's on-screen message and, on a rank-up, the localized name of the new rank.
 * Private fields are read by reflection, and rank names are resolved through LocalizationHook.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using SharedLogicUtils.source.DataTypes.RankProgression.DataObjects;
using TPCI.Localization;
using UnityEngine;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class RankUpHook
    {
        private static SpeechEngine _speech;

        public static void Install(Harmony harmony, SpeechEngine speech)
        {
            _speech = speech;

            var exp = AccessTools.Method(typeof(RankedAnimController), nameof(RankedAnimController.AnimateToExp));
            if (exp != null)
                harmony.Patch(exp, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(RankUpHook), nameof(AnimateToExp_Postfix))));
            else Log.Error("RankUpHook: RankedAnimController.AnimateToExp not found");

            var play = AccessTools.Method(typeof(RankedAnimController), nameof(RankedAnimController.Play));
            if (play != null)
                harmony.Patch(play, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(RankUpHook), nameof(Play_Postfix))));
            else Log.Error("RankUpHook: RankedAnimController.Play not found");

            Log.Info("RankUpHook installed");
        }

        private static void AnimateToExp_Postfix(uint startExp, uint endExp)
        {
            // Equal or falling values are skipped, which also keeps the unsigned subtraction below
            // from wrapping around.
            if (_speech == null || endExp <= startExp) return;
            uint gained = endExp - startExp;
            // For example, start 120 and end 135 give "Plus 15 rank points, 135 total". A gain of
            // exactly 1 uses "point".
            string msg = $"Plus {gained} rank {(gained == 1 ? "point" : "points")}, {endExp} total";
            _speech.Say(msg, interrupt: true);
            Log.Info("Rank points: " + msg);
        }

        private static void Play_Postfix(RankedAnimController __instance,
                                         RankedAnimController.Mode animMode)
        {
            if (_speech == null) return;
            try
            {
                LocText txt = Field<LocText>(__instance, "messageTxt");
                string message = LocOf(txt);

                string rankName = null;
                // Only a rank-up reads the new rank data; every other mode speaks the message
                // alone.
                if (animMode == RankedAnimController.Mode.RANK_UP)
                {
                    RankData rd = Field<RankData>(__instance, "_newRankData");
                    rankName = Loc(rd?.rankName);
                }

                string phrase = message;
                if (!string.IsNullOrWhiteSpace(rankName))
                    phrase = string.IsNullOrWhiteSpace(message) ? rankName : message + ", " + rankName;

                // Nothing is spoken when neither the message nor the rank name has text.
                if (string.IsNullOrWhiteSpace(phrase)) return;
                _speech.Say(phrase, interrupt: false);
                Log.Info("Rank milestone: " + phrase);
            }
            catch (Exception e)
            {
                Log.Error("RankUpHook.Play_Postfix threw: " + e.Message);
            }
        }

        private static string LocOf(LocText t)
        {
            string s = t != null ? t.CurrentText : null;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static string Loc(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string v = LocalizationHook.Get(id);
            // Text containing "(Missing)" is discarded, the same as an empty result.
            if (string.IsNullOrWhiteSpace(v) || v.Contains("(Missing)")) return null;
            return v.Trim();
        }

        private static T Field<T>(object instance, string name) where T : class
        {
            // Searches the instance's type and each base type for the named instance field.
            // Returns null if no type declares it or the value is not a T.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(instance) as T;
            }
            return null;
        }
    }
}
