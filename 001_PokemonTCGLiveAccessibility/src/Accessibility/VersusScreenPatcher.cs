/*
 * Announces the matchup when the versus screen loads match info, through a postfix on
 * VersusScreenController.LoadMatchInfo. It takes both players from NetworkMatchController, picks
 * the local player and the opponent by isPlayer1, and builds one sentence from up to four parts
 * joined with ". ". The parts are the opponent's name with their rank in ranked games, the deck
 * name label, the local player's rank, and the coin-toss label. The labels are read by reflection
 * from fields of the controller or its base classes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RainierClientSDK;

namespace Accessibility;

internal static class VersusScreenPatcher
{
    private static SpeechEngine _speech;
    public static void Apply(Harmony harmony, SpeechEngine speech)
    {
        _speech = speech;

        var method = AccessTools.Method(typeof(VersusScreenController), nameof(VersusScreenController.LoadMatchInfo));
        if (method == null)
        {
            FileLogger.LogError("[PTCGAccess] MatchSetupObserver: VersusScreenController.LoadMatchInfo not found.");
            return;
        }

        harmony.Patch(original: method,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(VersusScreenPatcher), nameof(LoadMatchInfo_Postfix))));

        FileLogger.Log("[PTCGAccess] Patch: Match setup / deck owner announcement.");
    }

    private static void LoadMatchInfo_Postfix(VersusScreenController __instance)
    {
        // Without a speech engine nothing is built or logged.
        if (_speech == null)
            return;
        // Failures are logged and swallowed so LoadMatchInfo's result is unaffected.
        try
        {
            AnnounceMatchup(__instance);
        }
        catch (Exception ex)
        {
            FileLogger.LogError("[PTCGAccess] MatchSetupObserver failed: " + ex.Message);
        }
    }

    private static void AnnounceMatchup(VersusScreenController instance)
    {
        var players = NetworkMatchController.playerDetails;
        // With fewer than two player entries nothing is announced.
        if (players == null || players.Length < 2)
            return;

        // When isPlayer1 is true the local player is index 0 and the opponent index 1; otherwise
        // they are swapped.
        var local = NetworkMatchController.isPlayer1 ? players[0] : players[1];
        var opponent = NetworkMatchController.isPlayer1 ? players[1] : players[0];
        var ranked = NetworkMatchController.gameplayType == MatchLogic.GameplayType.Ranked;

        var parts = new List<string>(4);

        // The placeholder is used when the name is missing or blank.
        var opponentName = CleanPlayerName(opponent?.playerName) ?? "Unknown opponent";
        // Rank text is looked up only in ranked games, from playerExp and competitiveElo.
        var opponentStanding = ranked && opponent != null
            ? SeasonRankText.GetRankTextForExp(opponent.playerExp, opponent.competitiveElo)
            : null;
        var opponentSegment = string.IsNullOrWhiteSpace(opponentStanding)
            ? "Opponent: " + opponentName
            : ("Opponent: " + opponentName + " — " + opponentStanding);
        parts.Add(opponentSegment);

        var deckName = CleanPlayerName(GetInheritedText(instance, "deckNameTag"));
        // The deck name is added only when its label exists and has text.
        if (!string.IsNullOrWhiteSpace(deckName))
            parts.Add(deckName);

        var localStanding = ranked && local != null
            ? SeasonRankText.GetRankTextForExp(local.playerExp, local.competitiveElo)
            : null;
        if (!string.IsNullOrWhiteSpace(localStanding))
            parts.Add("Your rank: " + localStanding);

        var turnOrder = CleanPlayerName(GetInheritedText(instance, "coinTossTextLabel"));
        if (!string.IsNullOrWhiteSpace(turnOrder))
            parts.Add(turnOrder);

        // Example: opponent name "Rival", not ranked, deck label "Starter" and no coin-toss label
        // give "Opponent: Rival. Starter".
        var detail = string.Join(". ", parts);
        _speech.Speak(detail, false);
        FileLogger.Log("[PTCGAccess] Match setup: " + detail);
    }

    /// <summary>
    /// Cuts the text at the first '{' and trims it; e.g. "Deck {0}" becomes "Deck".
    /// </summary>
    private static string CleanPlayerName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var brace = value.IndexOf('{');
        return (brace >= 0 ? value.Substring(0, brace) : value).Trim();
    }

    private static string GetInheritedText(object instance, string fieldName)
    {
        var label = GetInheritedComponent<TPCI.Localization.LocText>(instance, fieldName);
        var text = label != null ? label.CurrentText : null;
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Searches the runtime type and then each base type for an instance field of that name.
    /// Returns null if none is found or its value isn't a T.
    /// </summary>
    private static T GetInheritedComponent<T>(object instance, string fieldName) where T : class
    {
        for (var type = instance.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field != null)
                return field.GetValue(instance) as T;
        }
        return null;
    }
}
