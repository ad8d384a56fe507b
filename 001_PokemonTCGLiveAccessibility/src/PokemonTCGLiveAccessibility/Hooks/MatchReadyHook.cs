/*
 * Makes MatchNetworkParser.PerformingAnimations also report true while the current match is still
 * sending a message to the server. The postfix never clears a true result; it only turns false
 * into true when sendingMsg is set. Code that waits on animations, such as BattleLogHook's
 * queueing, therefore also waits for outgoing messages.
 */
using HarmonyLib;
using MatchLogic;
using PokemonTCGLiveAccessibility.Util;
using RainierClientSDK;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class MatchReadyHook
    {
        public static void Install(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(MatchNetworkParser),
                                            nameof(MatchNetworkParser.PerformingAnimations));
            if (target == null)
            {
                Log.Error("MatchReadyHook: MatchNetworkParser.PerformingAnimations not found");
                return;
            }

            var post = new HarmonyMethod(
                AccessTools.Method(typeof(MatchReadyHook), nameof(PerformingAnimations_Postfix)));
            harmony.Patch(target, postfix: post);

            Log.Info("MatchReadyHook installed");
        }

        private static void PerformingAnimations_Postfix(ref bool __result)
        {
            if (__result) return;   // the real reason — don't mask actual animations

            if (OperationInFlight())
                __result = true;    // treat the ready window as "busy"
        }

        // True while a message to the server is still being sent.
        private static bool OperationInFlight()
        {
            try
            {
                // A missing match info or an exception counts as not sending, which leaves the
                // original result unchanged.
                MatchInfo info = NetworkMatchController.currentMatchInfo;
                return info != null && info.sendingMsg;
            }
            catch { return false; }
        }
    }
}
