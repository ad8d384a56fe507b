/*
 * Makes the game's animations-in-progress check also report true while the current match info has
 * sendingMsg set, by adding a Harmony postfix to MatchNetworkParser.PerformingAnimations. If that
 * method can't be found, Apply logs an error and patches nothing.
 */
using HarmonyLib;

namespace Accessibility;

internal static class AnimationStatePatcher
{
    public static void Apply(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(MatchNetworkParser), nameof(MatchNetworkParser.PerformingAnimations));
        if (method == null)
        {
            FileLogger.LogError("[PTCGAccess] OpponentMidSetupGate: MatchNetworkParser.PerformingAnimations not found.");
            return;
        }
        harmony.Patch(method,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(AnimationStatePatcher), nameof(PerformingAnimations_Postfix))));
        FileLogger.Log("[PTCGAccess] Patch: Opponent mid-setup gate.");
    }

    /// <summary>
    /// This can only turn a false result into true. Once Apply has run,
    /// BattleLogPatcher.IsReplayingAnimations calls the patched method and sees the widened answer.
    /// </summary>
    private static void PerformingAnimations_Postfix(ref bool __result)
    {
        if (__result)
            return;
        if (IsOpponentTakingTurn())
            __result = true;
    }

    private static bool IsOpponentTakingTurn()
    {
        // Any exception while reading the match info counts as false, which leaves the original
        // result untouched.
        try
        {
            var match = NetworkMatchController.currentMatchInfo;
            return match != null && match.sendingMsg;
        }
        catch
        {
            return false;
        }
    }
}
