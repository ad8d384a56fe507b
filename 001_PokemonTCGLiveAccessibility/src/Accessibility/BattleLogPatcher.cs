/*
 * Speaks new battle log entries through the SpeechEngine, holding some in a FIFO queue while
 * animations are replaying and releasing them when MatchNetworkParser reports a completed
 * operation or batch. Apply stores the speech engine, patches BattleLog.ResetCachedStaticElements
 * and AddMainEntries with postfixes, and subscribes to the parser's completion events. An entry is
 * queued only when the subscription succeeded, animations report as running and isMyTurn is not
 * true. Otherwise the queued text is spoken first, then the new entry, so the original order is
 * kept. Resetting the log drops the queue and subscribes again.
 */
using System;
using System.Collections.Generic;
using _Rainier.Scripts.BattleLog;
using HarmonyLib;

namespace Accessibility;

internal static class BattleLogPatcher
{
    private static readonly Queue<string> BufferedEntries = new Queue<string>();
    /// <summary>
    /// A completed operation whose type name is in this set does not flush the queue, so held
    /// entries wait for a later operation or for the batch to complete.
    /// </summary>
    private static readonly HashSet<string> ActionBoundaryKinds = new HashSet<string>
    {
        "UseAttack",
        "EndTurn",
    };

    private static SpeechEngine _speech;
    /// <summary>
    /// Set only after all four event operations succeed. While it is false, entries are never
    /// queued, so text can't sit waiting for callbacks that were never attached.
    /// </summary>
    private static bool _subscribed;
    public static void Apply(Harmony harmony, SpeechEngine speech)
    {
        _speech = speech;

        var rebuildMethod = AccessTools.Method(typeof(BattleLog), nameof(BattleLog.ResetCachedStaticElements));
        if (rebuildMethod == null)
        {
            FileLogger.LogError("BattleLog patch: ResetCachedStaticElements not found (battle-log announcements disabled).");
            // Returning here also skips the AddMainEntries patch and the event subscription.
            return;
        }
        harmony.Patch(rebuildMethod,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(BattleLogPatcher), nameof(ResetCachedStaticElements_Postfix))));

        var addMethod = AccessTools.Method(typeof(BattleLog), "AddMainEntries");
        if (addMethod != null)
        {
            harmony.Patch(addMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(BattleLogPatcher), nameof(AddMainEntries_Postfix))));
        }
        else
        {
            FileLogger.LogError("[PTCGAccess] BattleLog: BattleLog.AddMainEntries not found (battle-log announcements disabled).");
        }

        SubscribeOperationCallbacks();
        FileLogger.Log("[PTCGAccess] Patch: Battle log announcer (logic callback shim).");
    }

    private static void SubscribeOperationCallbacks()
    {
        try
        {
            // Removing before adding keeps each handler attached once even though this also runs
            // on every log reset.
            MatchNetworkParser.onOperationComplete -= OnLogicOperationComplete;
            MatchNetworkParser.onOperationComplete += OnLogicOperationComplete;
            MatchNetworkParser.onOperationBatchComplete -= OnLogicOperationBatchComplete;
            MatchNetworkParser.onOperationBatchComplete += OnLogicOperationBatchComplete;
            _subscribed = true;
        }
        catch (Exception ex)
        {
            FileLogger.LogError("[PTCGAccess] BattleLog callback shim failed: " + ex.Message);
        }
    }

    private static void ResetCachedStaticElements_Postfix()
    {
        // Entries still queued for the previous log are discarded without being spoken.
        BufferedEntries.Clear();
        SubscribeOperationCallbacks();
    }

    private static void AddMainEntries_Postfix(IEnumerable<IBattleLogMainEntryData> newMainEntries)
    {
        if (newMainEntries == null)
            return;

        foreach (var data in newMainEntries)
        {
            if (data == null)
                continue;
            var text = data.PlainTextDisplayString;
            if (string.IsNullOrWhiteSpace(text))
                text = data.DisplayString;
            FileLogger.Log($"[PTCGAccess] BattleLogEntry animations={IsReplayingAnimations()} turnChange={BufferingHeldForTurnChange()} text={text}");
            if (_speech == null || string.IsNullOrWhiteSpace(text))
                continue;

            // Example: animations running and isMyTurn false means the entry is queued; with
            // isMyTurn true it is spoken at once, after anything already queued.
            if (_subscribed && IsReplayingAnimations() && !BufferingHeldForTurnChange())
            {
                BufferedEntries.Enqueue(text);
            }
            else
            {
                FlushBuffered();
                _speech.Speak(text, false);
            }
        }
    }

    private static bool IsReplayingAnimations()
    {
        try { return MatchNetworkParser.PerformingAnimations(); } catch { return false; }
    }

    /// <summary>
    /// Returns true only when isMyTurn is true; a missing match or player info, or an exception,
    /// gives false, which allows queuing.
    /// </summary>
    private static bool BufferingHeldForTurnChange()
    {
        try { return NetworkMatchController.currentMatchInfo?.myPlayerInfo?.isMyTurn == true; }
        catch { return false; }
    }

    private static void FlushBuffered()
    {
        if (_speech == null)
            return;
        while (BufferedEntries.Count > 0)
            _speech.Speak(BufferedEntries.Dequeue(), false);
    }

    private static void OnLogicOperationComplete(MatchOperation completed, MatchOperation _)
    {
        // A null operation yields an empty kind, which is not in the set, so the queue is flushed.
        var kind = completed?.GetType().Name ?? "";
        FileLogger.Log($"[PTCGAccess] operationComplete kind={kind} buffered={BufferedEntries.Count}");
        if (ActionBoundaryKinds.Contains(kind))
            return;
        FlushBuffered();
    }

    private static void OnLogicOperationBatchComplete()
    {
        FileLogger.Log($"[PTCGAccess] operationBatchComplete buffered={BufferedEntries.Count}");
        FlushBuffered();
    }
}
